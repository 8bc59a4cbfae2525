using System;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// A parameter of an entity method, passed in the order of Position.
    /// </summary>
    public class RSMetaMethodParameter
    {
        public Guid ID { get; set; }
        public string Caption { get; set; }
        public Guid DataType { get; set; }
        public int Position { get; set; }
    }
}
