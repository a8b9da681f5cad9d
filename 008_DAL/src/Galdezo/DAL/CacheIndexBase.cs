/*
 * Defines the index contract used by the cache in two layers. The lower layer works on values
 * only, for code that keeps several indexes side by side. The keyed layer turns value-based calls
 * into key-based ones through a key selector. Concrete indexes supply storage, enumeration, lookup
 * by key and removal, and the base supplies filtering and first-match helpers built on
 * enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.DAL
{
    public abstract class CacheIndexBase<TValue> : IEnumerable<TValue>
    {
        protected readonly IEqualityComparer<TValue> comparerValue;

        internal CacheIndexBase(IEqualityComparer<TValue> comparerValue)
        {
            this.comparerValue = comparerValue;
        }

        /// <summary>
        /// Stops at the first value the predicate accepts, because Where yields one value at a
        /// time.
        /// </summary>
        public virtual TValue FirstOrDefault(Func<TValue, bool> predicate)
        {
            return Where(predicate).FirstOrDefault();
        }

        public IEnumerable<TValue> Where()
        {
            return this;
        }

        /// <summary>
        /// Filtering is lazy: the predicate runs only while the result is enumerated, and each
        /// enumeration walks the whole index again.
        /// </summary>
        public IEnumerable<TValue> Where(Func<TValue, bool> predicate)
        {
            foreach (var r in this)
            {
                if (predicate(r))
                {
                    yield return r;
                }
            }
        }

        internal abstract void Update(TValue value);

        internal abstract void Replace(TValue oldValue, TValue newValue);

        internal abstract bool Remove(TValue value);

        public abstract CacheIndexBase<TValue> Create();

        public abstract CacheIndexBase<TValue> Clone();

        public abstract int Count { get; }

        public abstract IEnumerator<TValue> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class CacheIndexBase<TKey, TValue> : CacheIndexBase<TValue>
    {
        /// <summary>
        /// Maps a value to the key it is stored under; Update, Replace and Remove(TValue) all go
        /// through it.
        /// </summary>
        protected readonly Func<TValue, TKey> key;
        protected readonly IEqualityComparer<TKey> comparerKey;

        public Func<TValue, TKey> Key => key;

        internal CacheIndexBase(Func<TValue, TKey> key, IEqualityComparer<TKey> comparerKey, IEqualityComparer<TValue> comparerValue)
            : base(comparerValue)
        {
            this.key = key;
            this.comparerKey = comparerKey;
        }

        internal override void Update(TValue value)
        {
            Update(key(value), value);
        }

        /// <summary>
        /// Removes the entry under the old value's key, then adds the new value under its own key,
        /// so a value whose key changed moves to the new key.
        /// </summary>
        internal override void Replace(TValue oldValue, TValue newValue)
        {
            Remove(key(oldValue));
            Update(key(newValue), newValue);
        }

        internal override bool Remove(TValue value)
        {
            return Remove(key(value));
        }

        internal abstract void Update(TKey key, TValue value);

        public abstract bool TryGetValue(TKey key, out TValue value);

        public abstract IEnumerable<KeyValuePair<TKey, TValue>> Select();
        
        public virtual TValue FirstOrDefault(TKey key)
        {
            return Where(key).FirstOrDefault();
        }

        public virtual TValue FirstOrDefault(TKey key, Func<TValue, bool> predicate)
        {
            return Where(key, predicate).FirstOrDefault();
        }

        /// <summary>
        /// Lazy like the unkeyed Where, but only values found under key are tested.
        /// </summary>
        public IEnumerable<TValue> Where(TKey key, Func<TValue, bool> predicate)
        {
            foreach (var r in Where(key))
            {
                if (predicate(r))
                {
                    yield return r;
                }
            }
        }

        public abstract IEnumerable<TValue> Where(TKey key);

        /// <summary>
        /// Discards the removed value and reports only whether something was removed.
        /// </summary>
        internal virtual bool Remove(TKey key)
        {
            TValue notused;
            return Remove(key, out notused);
        }

        internal abstract bool Remove(TKey key, out TValue value);

        internal abstract bool Remove(TKey key, out IList<TValue> values);

        internal abstract bool Remove(TKey key, TValue value);
    }
}
