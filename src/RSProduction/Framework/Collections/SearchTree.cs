/*
 * Holds proxy items in two dictionaries, one inside the other: entity type id first, then item id.
 * Adding an item with a type and id already present replaces it. Removing unknown keys does
 * nothing. GetSubValues returns a copy of one type's items, without subtypes, and an empty list
 * for an unknown type. Nothing here is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Collections
{
    /// <summary>
    /// The items of the model by entity type and id.
    /// </summary>
    public class SearchTree
    {
        private readonly Dictionary<Guid, Dictionary<Guid, IRSProxyItem>> _items = new Dictionary<Guid, Dictionary<Guid, IRSProxyItem>>();

        public void Add(IRSProxyItem item)
        {
            if (!_items.ContainsKey(item.EntityTypeID))
                _items.Add(item.EntityTypeID, new Dictionary<Guid, IRSProxyItem>());
            _items[item.EntityTypeID][item.ID] = item;
        }

        public void Remove(Guid entityTypeId, Guid id)
        {
            if (_items.TryGetValue(entityTypeId, out var items))
                items.Remove(id);
        }

        /// <summary>
        /// The items of exactly this type.
        /// </summary>
        public IEnumerable<IRSProxyItem> GetSubValues(Guid entityTypeId)
        {
            return _items.TryGetValue(entityTypeId, out var items) ? items.Values.ToList() : new List<IRSProxyItem>();
        }
    }
}
