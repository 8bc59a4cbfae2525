using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// Caches the values of a loader for a time. HasValue loads the value again when it is
    /// missing or older than the time to live, and is false when the loader gave null.
    /// </summary>
    public class ThreadSafeTimeCache<TKey, TValue> where TValue : class
    {
        private readonly TimeSpan _timeToLive;
        private readonly Func<TKey, TValue> _loader;
        private readonly Dictionary<TKey, Tuple<DateTime, TValue>> _values = new Dictionary<TKey, Tuple<DateTime, TValue>>();

        public ThreadSafeTimeCache(TimeSpan timeToLive, Func<TKey, TValue> loader)
        {
            _timeToLive = timeToLive;
            _loader = loader;
        }

        public bool HasValue(TKey key)
        {
            lock (_values)
            {
                if (!_values.TryGetValue(key, out var entry) || DateTime.Now - entry.Item1 > _timeToLive)
                {
                    entry = Tuple.Create(DateTime.Now, _loader(key));
                    _values[key] = entry;
                }
                return entry.Item2 != null;
            }
        }

        public TValue GetValue(TKey key)
        {
            lock (_values)
                return _values.TryGetValue(key, out var entry) ? entry.Item2 : null;
        }
    }
}
