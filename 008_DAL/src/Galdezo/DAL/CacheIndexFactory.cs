/*
 * Builds cache indexes from a key selector and optional settings. The generic overload maps the
 * requested index class to an index kind. The kind-based overload fills in defaults and picks a
 * mutable or immutable implementation. Options carries capacity, immutability and comparers;
 * passing null gives default comparers, mutable storage and a capacity chosen per kind.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.DAL
{
    public static class CacheIndexFactory<TKey, TValue>
    {
        public static TCache Create<TCache>(Func<TValue, TKey> key)
            where TCache : CacheIndexBase<TValue>
        {
            return Create<TCache>(key, null);
        }

        public static TCache Create<TCache>(Func<TValue, TKey> key, Options options)
            where TCache : CacheIndexBase<TValue>
        {
            // The match is on exact type, so asking for any other class, including the immutable
            // subclasses, throws NotImplementedException.
            var type = typeof(TCache);
            if (type == typeof(CacheIndexUnique<TKey, TValue>))
            {
                // With Immutable set, the returned object is the immutable subclass, which still
                // casts to TCache.
                return Create(CacheIndexType.Unique, key, options) as TCache;
            }
            else if (type == typeof(CacheIndexMulti<TKey, TValue>))
            {
                return Create(CacheIndexType.Default, key, options) as TCache;
            }
            throw new NotImplementedException();
        }

        public static CacheIndexBase<TValue> Create(CacheIndexType type, Func<TValue, TKey> key)
        {
            return Create(type, key, null);
        }

        public static CacheIndexBase<TValue> Create(CacheIndexType type, Func<TValue, TKey> key, Options options)
        {
            if (options == null)
            {
                options = new Options();
            }
            // Any kind other than Unique produces a multi index.
            if (type == CacheIndexType.Unique)
            {
                // Default capacity is 1024 for unique indexes and 128 for multi indexes; for
                // example, a null Capacity on a multi index gives 128.
                var capacity = options.Capacity ?? 1024;
                if (options.Immutable)
                {
                    return new ImmutableCacheIndexUnique<TKey, TValue>(key, capacity, options.ComparerKey, options.ComparerValue);
                }
                return new CacheIndexUnique<TKey, TValue>(key, capacity, options.ComparerKey, options.ComparerValue);
            }
            else
            {
                var capacity = options.Capacity ?? 128;
                if (options.Immutable)
                {
                    return new ImmutableCacheIndexMulti<TKey, TValue>(key, capacity, options.ComparerKey, options.ComparerValue);
                }
                return new CacheIndexMulti<TKey, TValue>(key, capacity, options.ComparerKey, options.ComparerValue);
            }
        }

        public class Options
        {
            private IEqualityComparer<TKey> comparerKey = EqualityComparer<TKey>.Default;
            private IEqualityComparer<TValue> comparerValue = EqualityComparer<TValue>.Default;

            /// <summary>
            /// Null means the per-kind default capacity is used.
            /// </summary>
            public int? Capacity { get; set; }

            public bool Immutable { get; set; }

            public IEqualityComparer<TKey> ComparerKey
            {
                get { return comparerKey; }
                set { comparerKey = value; }
            }

            public IEqualityComparer<TValue> ComparerValue
            {
                get { return comparerValue; }
                set { comparerValue = value; }
            }
        }
    }
}
