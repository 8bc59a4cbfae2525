using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// A dictionary keyed by id that many threads can use at once. GetList returns a copy of the
    /// values.
    /// </summary>
    public class ThreadsafeGenericGuidDictionary<T>
    {
        private readonly Dictionary<Guid, T> _items = new Dictionary<Guid, T>();

        public bool ContainsKey(Guid id)
        {
            lock (_items)
                return _items.ContainsKey(id);
        }

        public T GetItem(Guid id)
        {
            lock (_items)
                return _items.TryGetValue(id, out T item) ? item : default(T);
        }

        public void AddItem(Guid id, T item)
        {
            lock (_items)
                _items[id] = item;
        }

        public void RemoveItem(Guid id)
        {
            lock (_items)
                _items.Remove(id);
        }

        public List<T> GetList()
        {
            lock (_items)
                return _items.Values.ToList();
        }
    }
}
