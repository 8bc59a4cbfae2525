using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// A period of a report with the records it is about, as ids by entity type.
    /// </summary>
    public class DimensionInterval
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Dictionary<Guid, List<Guid>> ConnectedDimensions { get; set; } = new Dictionary<Guid, List<Guid>>();
        public IDataModel Model { get; set; }

        public void AddDimension(Guid entityTypeId, Guid id)
        {
            if (!ConnectedDimensions.ContainsKey(entityTypeId))
                ConnectedDimensions.Add(entityTypeId, new List<Guid>());
            ConnectedDimensions[entityTypeId].Add(id);
        }

        /// <summary>
        /// The records of the type that are in the model.
        /// </summary>
        public IEnumerable<IRSProxyItem> GetEntities(Guid entityTypeId)
        {
            if (!ConnectedDimensions.ContainsKey(entityTypeId))
                return Enumerable.Empty<IRSProxyItem>();
            return ConnectedDimensions[entityTypeId].Select(id => Model.GetItem(id)).Where(item => item != null).ToList();
        }
    }
}
