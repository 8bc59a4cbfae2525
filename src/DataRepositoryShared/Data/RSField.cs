using System;
using Newtonsoft.Json;

namespace DataRepositoryShared.Data
{
    /// <summary>
    /// One field of a record: a reference field holds a list of the referenced ids, any other
    /// field its value serialized to text.
    /// </summary>
    public class RSField
    {
        public Guid FieldDefinitionId { get; set; }

        [JsonConverter(typeof(FieldValueConverter))]
        public object DataValue { get; set; }

        public bool IsReference { get; set; }

        public string Source { get; set; }
    }
}
