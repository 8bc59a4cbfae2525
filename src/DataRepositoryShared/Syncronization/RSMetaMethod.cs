using System;
using System.Collections.Generic;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// A method of an entity type; its body is Python run with the item as self.
    /// </summary>
    public class RSMetaMethod
    {
        public Guid ID { get; set; }
        public Guid EntityTypeID { get; set; }
        public string Caption { get; set; }
        public string MethodBody { get; set; }
        public Guid ReturnDataType { get; set; }
        public bool GenerateCommand { get; set; }
        public Dictionary<Guid, RSMetaMethodParameter> Parameters { get; set; }
    }
}
