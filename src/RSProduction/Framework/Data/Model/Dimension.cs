using System;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// An entity type that reports can group by.
    /// </summary>
    public class Dimension
    {
        public Guid EntityTypeID { get; set; }
        public string Name { get; set; }
    }
}
