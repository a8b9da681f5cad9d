/*
 * Keeps a collection of values under one unique primary index keyed by TKey and keeps any number
 * of secondary indexes in step with it. Each write first asks the primary index whether the key
 * already holds a value, then updates each secondary index, and writes the primary last. Removal
 * finds the stored value by key and removes that same value from each secondary index. Create
 * builds a new instance with the same index layout but empty, and Clone builds one with copied
 * indexes.
 */
namespace Galdezo.DAL
{
    public class CacheData<TKey, TValue>
    {
        protected readonly CacheIndexUnique<TKey, TValue> primary;
        protected readonly CacheIndexBase<TValue>[] indexes;

        public int Count => primary.Count;
        public bool IsEmpty => primary.Count == 0;

        protected CacheData(CacheIndexUnique<TKey, TValue> primary, params CacheIndexBase<TValue>[] indexes)
        {
            this.primary = primary;
            this.indexes = indexes;
        }

        /// <summary>
        /// Derives the key with the primary index's selector, so the value must carry its own key.
        /// </summary>
        public void Update(TValue value)
        {
            Update(primary.Key(value), value);
        }

        public virtual void Update(TKey key, TValue value)
        {
            TValue oldValue;
            var found = primary.TryGetValue(key, out oldValue);

            // The old value must be read before primary.Update below overwrites it, because the
            // secondary indexes need it to find the entry to replace.
            if (found)
            {
                for (var i = 0; i < indexes.Length; i++)
                {
                    indexes[i].Replace(oldValue, value);
                }
            }
            else
            {
                for (var i = 0; i < indexes.Length; i++)
                {
                    indexes[i].Update(value);
                }
            }

            // The primary is written last, after the secondary indexes have used the previous
            // value.
            primary.Update(key, value);
        }

        protected static CacheData<TKey, TValue> Create(CacheIndexUnique<TKey, TValue> primary, params CacheIndexBase<TValue>[] indexes)
        {
            return new CacheData<TKey, TValue>(primary, indexes);
        }

        protected static CacheData<TKey, TValue> Create(CacheData<TKey, TValue> hint)
        {
            // Returns null when hint is null; otherwise returns an empty structure shaped like
            // hint.
            return hint?.Create();
        }

        protected CacheData<TKey, TValue> Create()
        {
            var indexes = new CacheIndexBase<TValue>[this.indexes.Length];
            for (var i = 0; i < this.indexes.Length; i++)
            {
                indexes[i] = this.indexes[i].Create();
            }
            return new CacheData<TKey, TValue>(primary.Create() as CacheIndexUnique<TKey, TValue>, indexes);
        }

        protected CacheData<TKey, TValue> Clone()
        {
            var indexes = new CacheIndexBase<TValue>[this.indexes.Length];
            for (var i = 0; i < this.indexes.Length; i++)
            {
                indexes[i] = (CacheIndexBase<TValue>)this.indexes[i].Clone();
            }
            return new CacheData<TKey, TValue>(primary.Clone() as CacheIndexUnique<TKey, TValue>, indexes);
        }

        public virtual void Remove(TKey key)
        {
            TValue value;
            // If the key is absent, the secondary indexes are left untouched, so they only lose
            // values the primary actually held.
            if (primary.Remove(key, out value))
            {
                for (var i = 0; i < indexes.Length; i++)
                {
                    indexes[i].Remove(value);
                }
            }
        }
    }
}
