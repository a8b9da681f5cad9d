using System;
using System.Collections.Concurrent;

namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// Keeps one instance per key (the entity sets of a zone or owner), made by the factory on first use.
    /// </summary>
    internal static class InstanceCache<TKey, TValue>
    {
        private static readonly ConcurrentDictionary<TKey, TValue> instances = new ConcurrentDictionary<TKey, TValue>();

        internal static TValue GetInstance(TKey key, Func<TKey, TValue> factory)
        {
            return instances.GetOrAdd(key, factory);
        }
    }
}
