/*
 * A named in-memory cache whose entries expire after DefaultDuration without use (sliding).
 * Expired entries are dropped whenever the cache is touched; dropped IDisposable values are disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroMex.General
{
    public class TempCache<K, V> where K : notnull
    {
        private readonly Dictionary<K, (V Value, DateTime LastUse)> mItems = new Dictionary<K, (V, DateTime)>();

        public TempCache(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public TimeSpan DefaultDuration { get; set; } = TimeSpan.FromMinutes(10);

        public void Cache(K key, V value)
        {
            lock (mItems)
            {
                Purge();
                if (mItems.TryGetValue(key, out var old) && !ReferenceEquals(old.Value, value))
                    (old.Value as IDisposable)?.Dispose();
                mItems[key] = (value, DateTime.UtcNow);
            }
        }

        public V? GetItem(K key)
        {
            lock (mItems)
            {
                Purge();
                if (!mItems.TryGetValue(key, out var item))
                    return default;
                mItems[key] = (item.Value, DateTime.UtcNow);
                return item.Value;
            }
        }

        private void Purge()
        {
            DateTime now = DateTime.UtcNow;
            foreach (K key in mItems.Where(kv => now - kv.Value.LastUse > DefaultDuration).Select(kv => kv.Key).ToList())
            {
                (mItems[key].Value as IDisposable)?.Dispose();
                mItems.Remove(key);
            }
        }
    }
}
