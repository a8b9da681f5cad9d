/*
 * Stores several values per key by keeping a list as each dictionary value. Add and AddOrReplace
 * create a list the first time a key is used, while Replace and Remove only change a list that
 * already exists. Every method treats a key mapped to null the same as a missing key.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    public sealed class MultiValueDictionary<TKey, TValue> : Dictionary<TKey, IList<TValue>>
    {
        public MultiValueDictionary()
        {
        }

        public MultiValueDictionary(Int32 capacity)
            : base(capacity)
        {
        }

        public MultiValueDictionary(IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
        }

        public MultiValueDictionary(Int32 capacity, IEqualityComparer<TKey> comparer)
            : base(capacity, comparer)
        {
        }

        // ReSharper disable once RedundantOverload.Local
        public MultiValueDictionary(IDictionary<TKey, IList<TValue>> dictionary)
            : base(dictionary)
        {
        }

        public MultiValueDictionary(IDictionary<TKey, IList<TValue>> dictionary, IEqualityComparer<TKey> comparer)
            : base(dictionary, comparer)
        {
        }

        /// <summary>
        /// Each source list is copied into a new List, so later edits to either dictionary's lists
        /// do not affect the other; the values themselves are not cloned. This overload uses the
        /// default key comparer, not the source's.
        /// </summary>
        public MultiValueDictionary(MultiValueDictionary<TKey, TValue> dictionary)
            : base(dictionary.Count)
        {
            foreach (KeyValuePair<TKey, IList<TValue>> pair in dictionary)
                this[pair.Key] = new List<TValue>(pair.Value);
        }

        public MultiValueDictionary(MultiValueDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
            : base(dictionary.Count, comparer)
        {
            foreach (KeyValuePair<TKey, IList<TValue>> pair in dictionary)
                this[pair.Key] = new List<TValue>(pair.Value);
        }

        /// <summary>
        /// Declared with new, so a call through a Dictionary&lt;TKey, IList&lt;TValue&gt;&gt;
        /// reference reaches the base Add, which stores a whole list.
        /// </summary>
        public new void Add(TKey key, TValue value)
        {
            // For a missing key "a", Add("a", x) stores [x] with room for four items, and a second
            // Add appends to that same list.
            if (!TryGetValue(key, out IList<TValue> list) || list is null)
                this[key] = new List<TValue>(4) {value};
            else
                list.Add(value);
        }

        public bool Replace(TKey key, TValue replace, TValue with)
        {
            // Returns false with no change when the key is missing or mapped to null; otherwise
            // the list's Replace decides the result.
            return TryGetValue(key, out IList<TValue> list) && list is not null && list.Replace(replace, with);
        }

        /// <summary>
        ///     Adds an item to the collection of the specified key or updates the the item if it exists
        /// </summary>
        /// <param name="key">Key to collection to add an item to</param>
        /// <param name="replace">Item to replace if exists</param>
        /// <param name="with">Item to add</param>
        /// <returns>Index of item is searchable otherwise <value>-1</value></returns>
        public Int32 AddOrReplace(TKey key, TValue replace, TValue with)
        {
            if (!TryGetValue(key, out IList<TValue> list) || list is null)
            {
                this[key] = new List<TValue>(4) {with};
                // A new key always gives -1, and the replace argument is not used here.
                return -1;
            }

            return list.AddOrReplace(replace, with);
        }

        public Boolean Remove(TKey key, TValue value)
        {
            // A list emptied this way stays in the dictionary under its key.
            return TryGetValue(key, out IList<TValue> list) && list is not null && list.Remove(value);
        }
    }
}
