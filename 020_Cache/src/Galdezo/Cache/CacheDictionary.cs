/*
 * Wraps a plain dictionary whose entries carry a last-access time, guarded by one reader-writer
 * lock. Because CacheBase's constructor registers every instance with CacheMaintainer, its hourly
 * timer calls Maintenance on non-empty instances, which drops entries idle for longer than the
 * lifetime. When extendLife is set, any lookup that finds an entry resets its clock, so frequently
 * used keys stay. Keys, Values and enumeration hand out copies taken under the read lock, so
 * callers never hold the lock.
 */
using System.Collections.Generic;
using System.Threading;
using System;

namespace Galdezo.Cache
{
	/// <summary>
	/// A bucket based garbage collected dictionary.
	/// </summary>
	public class CacheDictionary<TKey, TValue> : CacheBase, IDictionary<TKey, TValue>
		where TValue : class
	{
		/// <summary>
		/// With NoRecursion, re-entering the lock on the same thread throws LockRecursionException,
		/// for example a GetOrAdd factory that reads or writes this same dictionary while the write
		/// lock is held.
		/// </summary>
		private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
		private readonly Dictionary<TKey, Entry> _dictionary = new Dictionary<TKey, Entry>(64);
		/// <summary>
		/// Lifetime in milliseconds, compared against CacheTicker values in Maintenance.
		/// </summary>
		private readonly int _lifetime;
		private readonly bool _extendLife;

		public CacheDictionary()
			: this(300)
		{
		}

		public CacheDictionary(int lifetime)
			: this(lifetime, true)
		{
		}

		public CacheDictionary(int lifetime, bool extendLife)
		{
			// The constructor takes seconds, so the default of 300 becomes 300000 ms.
			this._lifetime = lifetime * 1000;
			this._extendLife = extendLife;
		}

		protected internal override bool Dirty
		{
			// Read by the base IsDirty, so the maintainer skips empty dictionaries and never
			// starts a task for them.
			get { return this._dictionary.Count > 0; }
		}

		protected internal override void Maintenance()
		{
			// An upgradeable read lock lets ordinary readers keep working during the scan but
			// excludes writers, so the set of expired keys cannot change before the upgrade below.
			this._lock.EnterUpgradeableReadLock();
			try
			{
				long now = CacheTicker.Current;

				// Expired keys are collected first because removing from a Dictionary while
				// enumerating it invalidates the enumerator.
				List<TKey> discardKeys = new List<TKey>(16);
				foreach (KeyValuePair<TKey, Entry> pair in this._dictionary)
				{
					// Determine timeout
					if (CacheTicker.HasElapsed(now, pair.Value.LastAccess, this._lifetime))
						discardKeys.Add(pair.Key);
				}

				// Most cycles find nothing expired and never take the exclusive write lock; the
				// finally still releases the upgradeable lock.
				if (discardKeys.Count == 0)
					return;

				this._lock.EnterWriteLock();
				try
				{
					foreach (TKey key in discardKeys)
						this._dictionary.Remove(key);
				}
				finally
				{
					this._lock.ExitWriteLock();
				}
			}
			finally
			{
				this._lock.ExitUpgradeableReadLock();
			}
		}

		#region IDictionary<TKey,TValue> Members

		public bool ContainsKey(TKey key)
		{
			this._lock.EnterReadLock();
			try
			{
				Entry pval;
				if (!this._dictionary.TryGetValue(key, out pval))
					return false;

				// A refresh is done under only a read lock. This works because Entry is a class,
				// so the time is written into the shared object and not into a copy.
				if (this._extendLife)
					pval.LastAccess = CacheTicker.Current;

				return true;
			}
			finally
			{
				this._lock.ExitReadLock();
			}
		}

		public ICollection<TKey> Keys
		{
			get
			{
				this._lock.EnterReadLock();
				try
				{
					// A snapshot; later changes to the cache do not appear in the returned list.
					return new List<TKey>(this._dictionary.Keys);
				}
				finally
				{
					this._lock.ExitReadLock();
				}
			}
		}

		public void Add(TKey key, TValue value)
		{
			this._lock.EnterWriteLock();
			try
			{
				this._dictionary.Add(key, new Entry()
				{
					LastAccess = CacheTicker.Current,
					Value = value,
				});
			}
			finally
			{
				this._lock.ExitWriteLock();
			}
		}

		public bool Remove(TKey key)
		{
			this._lock.EnterWriteLock();
			try
			{
				return this._dictionary.Remove(key);
			}
			finally
			{
				this._lock.ExitWriteLock();
			}
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			this._lock.EnterReadLock();
			try
			{
				// Try locate
				Entry pval;
				if (!this._dictionary.TryGetValue(key, out pval))
				{
					value = null;
					return false;
				}

				// Refresh
				if (this._extendLife)
					pval.LastAccess = CacheTicker.Current;

				// Read
				value = pval.Value;
				return true;
			}
			finally
			{
				this._lock.ExitReadLock();
			}
		}

		/// <summary>
		/// Lookup is done twice. The first check under the cheap read lock serves hits. Another
		/// thread may add the key between releasing the read lock and taking the write lock, so the
		/// write-locked section checks again before creating.
		/// </summary>
		public TValue GetOrAdd(TKey key, Func<TValue> create)
		{
			// Try to read the existing value
			this._lock.EnterReadLock();
			try
			{
				Entry pval;
				if (this._dictionary.TryGetValue(key, out pval))
				{
					if (this._extendLife)
						pval.LastAccess = CacheTicker.Current;

					return pval.Value;
				}
			}
			finally
			{
				this._lock.ExitReadLock();
			}

			// Otherwise take a write lock to add it
			this._lock.EnterWriteLock();
			try
			{
				Entry pval;
				if (this._dictionary.TryGetValue(key, out pval))
				{
					// Oh ffs
					if (this._extendLife)
						pval.LastAccess = CacheTicker.Current;
				}
				else
				{
					// Create
					pval = new Entry()
					{
						Value = create(),
						LastAccess = CacheTicker.Current,
					};

					// Add
					this._dictionary.Add(key, pval);
				}

				return pval.Value;
			}
			finally
			{
				this._lock.ExitWriteLock();
			}
		}

		public TValue this[TKey key]
		{
			get
			{
				this._lock.EnterReadLock();
				try
				{
					// Try locate
					Entry pval;
					if (!this._dictionary.TryGetValue(key, out pval))
						throw new KeyNotFoundException();

					// Refresh
					if (this._extendLife)
						pval.LastAccess = CacheTicker.Current;

					// Read
					return pval.Value;
				}
				finally
				{
					this._lock.ExitReadLock();
				}
			}
			set
			{
				this._lock.EnterWriteLock();
				try
				{
					// Try locate
					Entry pval;
					// Unlike the readers, the setter always resets LastAccess, whatever extendLife
					// says.
					if (!this._dictionary.TryGetValue(key, out pval))
						this._dictionary[key] = new Entry()
						{
							LastAccess = CacheTicker.Current,
							Value = value,
						};
					else
					{
						pval.LastAccess = CacheTicker.Current;
						pval.Value = value;
					}
				}
				finally
				{
					this._lock.ExitWriteLock();
				}
			}
		}

		public ICollection<TValue> Values
		{
			get
			{
				this._lock.EnterReadLock();
				try
				{
					List<TValue> values = new List<TValue>(this._dictionary.Count);
					foreach (KeyValuePair<TKey, Entry> pair in this._dictionary)
						values.Add(pair.Value.Value);
					return values;
				}
				finally
				{
					this._lock.ExitReadLock();
				}
			}
		}

		#endregion

		#region ICollection<KeyValuePair<TKey,TValue>> Members

		public void Add(KeyValuePair<TKey, TValue> item)
		{
			this.Add(item.Key, item.Value);
		}

		public void Clear()
		{
			this._lock.EnterWriteLock();
			try
			{
				this._dictionary.Clear();
			}
			finally
			{
				this._lock.ExitWriteLock();
			}
		}

		public bool Contains(KeyValuePair<TKey, TValue> item)
		{
			this._lock.EnterReadLock();
			try
			{
				Entry pval;
				if (!this._dictionary.TryGetValue(item.Key, out pval))
					return false;

				if (this._extendLife)
					pval.LastAccess = CacheTicker.Current;

				// Values are compared by reference, not with Equals, so an equal but distinct
				// object gives false.
				return (Object) item.Value == (Object)pval.Value;
			}
			finally
			{
				this._lock.ExitReadLock();
			}
		}

		public int Count
		{
			get
			{
				this._lock.EnterReadLock();
				try
				{
					return this._dictionary.Count;
				}
				finally
				{
					this._lock.ExitReadLock();
				}
			}
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
		{
			this._lock.EnterReadLock();
			try
			{
				// No capacity check is made; a too-short array throws IndexOutOfRangeException
				// part way through.
				foreach (KeyValuePair<TKey, Entry> pair in this._dictionary)
					array[arrayIndex++] = new KeyValuePair<TKey, TValue>(pair.Key, pair.Value.Value);
			}
			finally
			{
				this._lock.ExitReadLock();
			}
		}

		public bool Remove(KeyValuePair<TKey, TValue> item)
		{
			this._lock.EnterWriteLock();
			try
			{
				// Try locate
				Entry pval;
				if (!this._dictionary.TryGetValue(item.Key, out pval))
					return false;

				// Refresh
				if (this._extendLife)
					pval.LastAccess = CacheTicker.Current;

				// Compare
				if ((Object)item.Value != (Object)pval.Value)
					return false;

				// Remove
				return this._dictionary.Remove(item.Key);
			}
			finally
			{
				this._lock.ExitWriteLock();
			}
		}

		#endregion

		#region IEnumerable<KeyValuePair<TKey,TValue>> Members

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			this._lock.EnterReadLock();
			try
			{
				// Copies into a new dictionary so the returned enumerator works after the read
				// lock is released and is unaffected by later writes.
				Dictionary<TKey, TValue> pairs = new Dictionary<TKey, TValue>(this._dictionary.Count);
				foreach (KeyValuePair<TKey, Entry> pair in this._dictionary)
					pairs.Add(pair.Key, pair.Value.Value);
				return pairs.GetEnumerator();
			}
			finally
			{
				this._lock.ExitReadLock();
			}
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Must stay a reference type so that refreshes made under the read lock reach the stored
		/// entry.
		/// </summary>
		private class Entry
		{
			internal long LastAccess;
			internal TValue Value;
		}
	}
}
