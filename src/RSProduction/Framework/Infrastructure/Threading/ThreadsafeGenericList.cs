/*
 * Each method locks the private list, so calls from different threads run one at a time, and
 * readers get a new List copy they can use without the lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// A list that many threads can fill and read. Readers get a copy.
    /// </summary>
    public class ThreadsafeGenericList<T>
    {
        private readonly List<T> _items = new List<T>();

        public void AddItem(T item)
        {
            lock (_items)
                _items.Add(item);
        }

        /// <summary>
        /// AddRange enumerates the given items while the lock is held.
        /// </summary>
        public void AddItems(IEnumerable<T> items)
        {
            lock (_items)
                _items.AddRange(items);
        }

        /// <summary>
        /// List.Remove drops only the first equal item and does nothing when none matches.
        /// </summary>
        public void RemoveItem(T item)
        {
            lock (_items)
                _items.Remove(item);
        }

        public List<T> GetList()
        {
            lock (_items)
                return _items.ToList();
        }

        /// <summary>
        /// Copy and clear happen under one lock, so an item added by another thread is never lost
        /// between them and each item is returned to one caller only.
        /// </summary>
        public List<T> GetAndClearList()
        {
            lock (_items)
            {
                var list = _items.ToList();
                _items.Clear();
                return list;
            }
        }

        public void ClearList()
        {
            lock (_items)
                _items.Clear();
        }
    }
}
