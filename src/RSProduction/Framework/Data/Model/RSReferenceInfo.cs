using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// A reference field of an item with what it refers to now: Item for a single reference,
    /// Items for a many reference.
    /// </summary>
    public class RSReferenceInfo
    {
        public Guid FieldID { get; set; }
        public Guid ReferenceDataType { get; set; }
        public bool IsCalculated { get; set; }
        public bool IsManyReference { get; set; }
        public string PropertyName { get; set; }
        public IRSProxyItem Item { get; set; }
        public IEnumerable<IRSProxyItem> Items { get; set; }
    }
}
