using System;
using ALNEVIO.RSProduction.Framework.Infrastructure.Model;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// The definition of a field. DataType is the id of a data type or, for a reference, of the
    /// referenced entity type; ReferenceEndpointID is the field on the other side of a reference.
    /// </summary>
    public class RSMetaField : IRSMetaField
    {
        public Guid ID { get; set; }
        public string Caption { get; set; }
        public Guid DataType { get; set; }
        public bool IsReference { get; set; }
        public bool ManyReference { get; set; }
        public bool IsCalculated { get; set; }
        public bool IsCaption { get; set; }
        public bool IsAction { get; set; }
        public bool IsWorkFlow { get; set; }
        public Guid ReferenceEndpointID { get; set; }
        public object DefaultValue { get; set; }
        public string Source { get; set; }
    }
}
