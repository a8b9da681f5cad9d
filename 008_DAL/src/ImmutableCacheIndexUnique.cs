/*
 * Unique index variant whose Replace writes the new value under its own key with one indexer
 * assignment, so no removal by the old value's key takes place. Remove(TValue) removes by the
 * value's key. Create makes an empty index sized to the current entry count, and Clone copies
 * through the base copy constructor.
 */
using System;
using System.Collections.Generic;
using Galdezo.DAL;

internal sealed class ImmutableCacheIndexUnique<TKey, TValue> : CacheIndexUnique<TKey, TValue>
{
    internal ImmutableCacheIndexUnique(Func<TValue, TKey> key, int capacity, IEqualityComparer<TKey> comparerKey, IEqualityComparer<TValue> comparerValue)
        : base(key, capacity, comparerKey, comparerValue)
    {
    }

    ImmutableCacheIndexUnique(ImmutableCacheIndexUnique<TKey, TValue> core)
        : base(core)
    {
    }

    internal override void Replace(TValue oldValue, TValue newValue)
    {
        cache[key(newValue)] = newValue;
    }

    internal override bool Remove(TValue value)
    {
        return Remove(key(value));
    }

    public override CacheIndexBase<TValue> Create()
    {
        return new ImmutableCacheIndexUnique<TKey, TValue>(key, cache.Count, comparerKey, comparerValue);
    }

    public override CacheIndexBase<TValue> Clone()
    {
        return new ImmutableCacheIndexUnique<TKey, TValue>(this);
    }
}
