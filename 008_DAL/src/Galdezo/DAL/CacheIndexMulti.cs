/*
 * Keeps values grouped under a key computed from each value by the key selector, so several values
 * can share one key in a MultiValueDictionary. Update appends to a key's list, and Replace and the
 * Remove overloads edit single values or whole lists. TryGetValue and FirstOrDefault report the
 * first value in a key's list, while Select and GetEnumerator flatten the lists into one item per
 * stored value.
 */
using System;
using System.Collections.Generic;
using Galdezo.Common;

namespace Galdezo.DAL
{
	public class CacheIndexMulti<TKey, TValue> : CacheIndexBase<TKey, TValue>
	{
		protected readonly MultiValueDictionary<TKey, TValue> cache;

		public override Int32 Count => cache.Count;

		////


		internal CacheIndexMulti(Func<TValue, TKey> key, Int32 capacity, IEqualityComparer<TKey> comparerKey, IEqualityComparer<TValue> comparerValue) : base(key, comparerKey, comparerValue)
		{
			cache = new MultiValueDictionary<TKey, TValue>(capacity, comparerKey);
		}

		internal CacheIndexMulti(CacheIndexMulti<TKey, TValue> source) : base(source.key, source.comparerKey, source.comparerValue)
		{
			cache = new MultiValueDictionary<TKey, TValue>(source.cache, source.comparerKey);
		}

		////

		internal override void Update(TKey key, TValue value)
			=> cache.Add(key, value);

		internal override void Replace(TValue replace, TValue value)
		{
			// The list for key(value) is updated first. Only a -1 result leads to replace also
			// being removed from the list under key(replace), which may be a different key from
			// key(value).
			Int32 index = cache.AddOrReplace(key(value), replace, value);

			if (index == -1) cache.Remove(key(replace), replace);
		}

		////

		public override TValue FirstOrDefault(TKey key)
			=> TryGetValue(key, out var value) ? value : default;

		public override Boolean TryGetValue(TKey key, out TValue value)
		{
			// A key whose list exists but is empty counts as missing, so value is set to default
			// and false is returned.
			if (cache.TryGetValue(key, out var list) && (list.Count > 0))
			{
				value = list[0];
				return true;
			}
			value = default;
			return false;
		}

		////

		public override IEnumerable<KeyValuePair<TKey, TValue>> Select()
		{
			foreach (var items in cache)
			{
				foreach (var item in items.Value)
				{
					yield return new KeyValuePair<TKey, TValue>(items.Key, item);
				}
			}
		}

		public override IEnumerable<TValue> Where(TKey key)
			=> cache.TryGetValue(key, out var lst) ? lst : Empty;

		////

		internal override Boolean Remove(TKey key)
			=> cache.Remove(key);

		internal override Boolean Remove(TKey key, out TValue value)
		{
			// True is returned whenever the key existed, even if its list was empty; in that case
			// value is default.
			if (cache.Remove(key, out var lst))
			{
				value = lst.Count > 0 ? lst[0] : default;
				return true;
			}
			value = default;
			return false;
		}

		internal override Boolean Remove(TKey key, out IList<TValue> value)
			=> cache.Remove(key, out value);

		internal override Boolean Remove(TValue value)
			=> cache.Remove(key(value), value);

		internal override Boolean Remove(TKey key, TValue value)
			=> cache.Remove(key, value);

		////

		public override CacheIndexBase<TValue> Create()
			=> new CacheIndexMulti<TKey, TValue>(key, cache.Count, comparerKey, comparerValue);

		public override CacheIndexBase<TValue> Clone()
			=> new CacheIndexMulti<TKey, TValue>(this);

		////

		private static readonly TValue[] Empty = new TValue[0];

		public override IEnumerator<TValue> GetEnumerator()
		{
			foreach (var data in cache.Values)
			{
				foreach (var item in data)
				{
					yield return item;
				}
			}
		}
	}
}
