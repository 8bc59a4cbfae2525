using System;

namespace DataRepositoryShared
{
    /// <summary>
    /// Where a record is found: its id and its entity type.
    /// </summary>
    public class RSAddress
    {
        public Guid ID { get; set; }
        public Guid EntityType { get; set; }
    }
}
