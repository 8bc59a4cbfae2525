/*
 * Keeps one entry per entity type and item ID for reports. AddItem and AddItems fill it,
 * RemoveItemDeferred only queues an item, and that queue is emptied inside the next AddItem under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using Unity;
using ALNEVIO.RSProduction.Framework.Infrastructure;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// The records that reports read, by entity type. Removals are deferred: they are applied
    /// before the next addition.
    /// </summary>
    public class ReportModelCache : IReportModelCache
    {
        private readonly ILog _log;
        private readonly IUnityContainer _container;
        /// <summary>
        /// Maps entity type ID to a map of item ID to item. A type's inner map is created with its
        /// first item and stays even when it becomes empty.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<Guid, IRSProxyItem>> _items = new Dictionary<Guid, Dictionary<Guid, IRSProxyItem>>();
        /// <summary>
        /// Guarded by the lock on _items, not by a lock of its own.
        /// </summary>
        private readonly List<IRSProxyItem> _removed = new List<IRSProxyItem>();

        public ReportModelCache(ILog log, IUnityContainer container)
        {
            _log = log;
            _container = container;
        }

        public void AddItem(IRSProxyItem item, bool update = false)
        {
            lock (_items)
            {
                ApplyRemovals();
                if (!_items.ContainsKey(item.EntityTypeID))
                    _items.Add(item.EntityTypeID, new Dictionary<Guid, IRSProxyItem>());
                // Without update, an item already present keeps its first instance: adding X and
                // then X' with the same IDs leaves X. Because removals run first, an item queued
                // for removal and then added again stays in the cache.
                if (update || !_items[item.EntityTypeID].ContainsKey(item.ID))
                    _items[item.EntityTypeID][item.ID] = item;
            }
        }

        public void AddItems(List<IRSProxyItem> items)
        {
            foreach (var item in items)
                AddItem(item);
        }

        public void RemoveItemDeferred(IRSProxyItem item)
        {
            lock (_items)
                _removed.Add(item);
        }

        /// <summary>
        /// Callers must hold the lock on _items. Removing an ID that is not present does nothing.
        /// </summary>
        private void ApplyRemovals()
        {
            foreach (var item in _removed)
            {
                if (_items.TryGetValue(item.EntityTypeID, out var items))
                    items.Remove(item.ID);
            }
            _removed.Clear();
        }
    }
}
