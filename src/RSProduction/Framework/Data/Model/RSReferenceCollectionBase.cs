using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DataRepositoryShared.Syncronization;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// The items of a many reference. Add and Remove are changes of the owning item, recorded for
    /// the model to send; PrimitiveAdd only links the item (during loading and for back
    /// references), InternalAdd also links its back reference. Neither records a change. An item
    /// is held once.
    /// </summary>
    public class RSReferenceCollectionBase : IEnumerable<IRSProxyItem>
    {
        private readonly List<IRSProxyItem> _items = new List<IRSProxyItem>();

        internal RSProxyItem Owner { get; set; }
        internal RSMetaField Field { get; set; }

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public bool Contains(IRSProxyItem item)
        {
            lock (_items)
                return _items.Contains(item);
        }

        public void Add(IRSProxyItem item)
        {
            var before = this.ToList();
            if (PrimitiveAdd(item))
                Owner?.ReferenceCollectionChanged(Field, before, item, null);
        }

        public bool Remove(IRSProxyItem item)
        {
            var before = this.ToList();
            if (!InternalRemove(item))
                return false;
            Owner?.ReferenceCollectionChanged(Field, before, null, item);
            return true;
        }

        public void InternalAdd(IRSProxyItem item)
        {
            if (PrimitiveAdd(item))
                Owner?.Relink(Field, null, item);
        }

        public bool PrimitiveAdd(IRSProxyItem item)
        {
            lock (_items)
            {
                if (item == null || _items.Contains(item))
                    return false;
                _items.Add(item);
                return true;
            }
        }

        internal bool InternalRemove(IRSProxyItem item)
        {
            lock (_items)
                return _items.Remove(item);
        }

        public IEnumerator<IRSProxyItem> GetEnumerator()
        {
            lock (_items)
                return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
