/*
 * Multi index variant whose Replace hands both the old and new value to the storage in one
 * AddOrReplace call under the new value's key, instead of the base remove-then-add. Create makes
 * an empty index sized to the current entry count, and Clone copies through the base copy
 * constructor.
 */
using System;
using System.Collections.Generic;
using Galdezo.DAL;

internal sealed class ImmutableCacheIndexMulti<TKey, TValue> : CacheIndexMulti<TKey, TValue>
{
    internal ImmutableCacheIndexMulti(Func<TValue, TKey> key, int capacity, IEqualityComparer<TKey> comparerKey, IEqualityComparer<TValue> comparerValue)
                : base(key, capacity, comparerKey, comparerValue)
    {
    }

    ImmutableCacheIndexMulti(ImmutableCacheIndexMulti<TKey, TValue> core)
        : base(core)
    {
    }

    internal override void Replace(TValue oldValue, TValue newValue)
    {
        cache.AddOrReplace(key(newValue), oldValue, newValue);
    }

    public override CacheIndexBase<TValue> Create()
    {
        return new ImmutableCacheIndexMulti<TKey, TValue>(key, cache.Count, comparerKey, comparerValue);
    }

    public override CacheIndexBase<TValue> Clone()
    {
        return new ImmutableCacheIndexMulti<TKey, TValue>(this);
    }
}
