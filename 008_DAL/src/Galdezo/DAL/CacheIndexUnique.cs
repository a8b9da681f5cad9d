/*
 * Maps each key to exactly one value, computed from the value by the key selector, and offers the
 * same index operations over a plain Dictionary. Update overwrites any earlier value with the same
 * key. The value-aware Remove and Replace only touch an entry when comparerValue finds the stored
 * value equal to the given one.
 */
using System;
using System.Collections.Generic;
using Galdezo.Common;

namespace Galdezo.DAL
{
	public class CacheIndexUnique<TKey, TValue> : CacheIndexBase<TKey, TValue>
	{
		protected readonly Dictionary<TKey, TValue> cache;

		public override Int32 Count => cache.Count;

		////


		internal CacheIndexUnique(Func<TValue, TKey> key, Int32 capacity, IEqualityComparer<TKey> comparerKey, IEqualityComparer<TValue> comparerValue) : base(key, comparerKey, comparerValue)
		{
			cache = new Dictionary<TKey, TValue>(capacity, comparerKey);
		}

		internal CacheIndexUnique(CacheIndexUnique<TKey, TValue> source) : base(source.key, source.comparerKey, source.comparerValue)
		{
			cache = new Dictionary<TKey, TValue>(source.cache, source.comparerKey);
		}

		////

		internal override void Update(TKey key, TValue value)
			=> cache[key] = value;

		internal override void Replace(TValue replace, TValue value)
		{
			TKey key = this.key(replace);

			// Example: replace has key 5 and value has key 7. If the entry at 5 still equals
			// replace, it is dropped, and then value is stored at 7. When both keys are equal
			// nothing is removed, and Update simply overwrites the entry.
			if (!comparerKey.Equals(key, this.key(value)) && cache.TryGetValue(key, out var current) && comparerValue.Equals(current, replace))
				cache.Remove(key);
			Update(this.key(value), value);
		}

		////

		public override TValue FirstOrDefault(TKey key)
			=> cache.TryGetValue(key, out var value) ? value : default;

		public override Boolean TryGetValue(TKey key, out TValue value) => cache.TryGetValue(key, out value);

		////

		public override IEnumerable<KeyValuePair<TKey, TValue>> Select() => cache;

		public override IEnumerable<TValue> Where(TKey key)
		{
			if (cache.TryGetValue(key, out var value)) yield return value;
		}

		////

		internal override Boolean Remove(TValue value)
			=> Remove(key(value), value);

		internal override Boolean Remove(TKey key, out TValue value)
			=> cache.Remove(key, out value);

		internal override Boolean Remove(TKey key, out IList<TValue> value)
		{
			// A hit returns a one-element array and a miss returns a new empty array, never null.
			if (cache.Remove(key, out var result))
			{
				value = new[] { result };
				return true;
			}
			value = new TValue[0];
			return false;
		}

		internal override Boolean Remove(TKey key, TValue value)
			=> (cache.TryGetValue(key, out var current) && comparerValue.Equals(current, value)) ? cache.Remove(key) : false;

		////

		public override CacheIndexBase<TValue> Create()
			=> new CacheIndexUnique<TKey, TValue>(key, cache.Count, comparerKey, comparerValue);

		public override CacheIndexBase<TValue> Clone()
			=> new CacheIndexUnique<TKey, TValue>(this);

		////

		public override IEnumerator<TValue> GetEnumerator() => cache.Values.GetEnumerator();
	}
}
