using System;
using DataRepositoryShared.Data;
using Newtonsoft.Json;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// A change of the model sent between the clients through the hub. A change with a new
    /// entity creates the record, or removes it when the entity is disabled; any other change sets
    /// one field (FieldID) to NewValue, which is stored like a field's data value (serialized text,
    /// or the list of referenced ids). OldValue holds the value before the change when OldValueSet.
    /// </summary>
    public class ChangeBase
    {
        public Guid Id { get; set; }
        public DateTime ChangeDate { get; set; }
        public Guid EntityInstanceID { get; set; }
        public Guid EntityTypeID { get; set; }
        public Guid SourceClientID { get; set; }
        public RSEntity NewEntity { get; set; }

        public Guid FieldID { get; set; }

        [JsonConverter(typeof(FieldValueConverter))]
        public object NewValue { get; set; }

        [JsonConverter(typeof(FieldValueConverter))]
        public object OldValue { get; set; }

        public bool OldValueSet { get; set; }
    }
}
