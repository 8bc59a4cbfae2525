using System;

namespace DataRepositoryShared.Data
{
    /// <summary>
    /// Describes an exported copy of the local model.
    /// </summary>
    public class LocalDbMetaData
    {
        public DateTime CreateDate { get; set; }
    }
}
