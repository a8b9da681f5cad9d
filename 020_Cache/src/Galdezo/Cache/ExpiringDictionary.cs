using System;
using System.Collections.Generic;
using System.Threading;
using Galdezo.Cache;

namespace Galdezo.Cache
{
	/// <summary>
	/// A disposable object that expires its contents after a period of time
	/// </summary>
	/// <typeparam name="TKey">The key type</typeparam>
	/// <typeparam name="TValue">The type of the cached object</typeparam>
	public class ExpiringDictionary<TKey, TValue> : CacheBase, IEnumerable<KeyValuePair<TKey, TValue>> where TValue : class
	{
		private class CachedValue
		{
			internal long AccessTick;
			internal TValue Value;

			internal CachedValue(TValue value)
			{
				AccessTick = CacheTicker.Current;
				Value = value;
			}
		}

		private readonly int _ticksTillExpired;
		private readonly Dictionary<TKey, CachedValue> _keyDictionary = new Dictionary<TKey, CachedValue>(4);
		private readonly ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

		/// <summary>
		/// Create a value cache
		/// </summary>
		/// <param name="retentionTime">The number of seconds to keep the item in cache. Every time the key value is read or written the retention time is reset.</param>
		public ExpiringDictionary(int retentionTime)
		{
			_ticksTillExpired = retentionTime * 1000;
		}

		/// <summary>
		/// Delete all the cached values that have reached their retention time
		/// </summary>
		protected internal override void Maintenance()
		{
			int cacheSize;

			_cacheLock.EnterReadLock();

			try
			{
				var tick = CacheTicker.Current;

				cacheSize = 0;

				foreach (var kvp in _keyDictionary)
				{
					if (CacheTicker.HasElapsed(tick, kvp.Value.AccessTick, _ticksTillExpired)) cacheSize++;
				}
			}
			finally
			{
				_cacheLock.ExitReadLock();
			}

			if (cacheSize == 0) return;

			_cacheLock.EnterWriteLock();

			try
			{
				var tick = CacheTicker.Current;
				var keysToBeRemoved = new List<TKey>(cacheSize);

				foreach (var kvp in _keyDictionary)
				{
					if (CacheTicker.HasElapsed(tick, kvp.Value.AccessTick, _ticksTillExpired)) keysToBeRemoved.Add(kvp.Key);
				}

				foreach (var key in keysToBeRemoved)
				{
					_keyDictionary.Remove(key);
				}
			}
			finally
			{
				_cacheLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Try getting a value but do not create the entry for it if it doesn't exist
		/// </summary>
		public bool TryGetValue(TKey key, out TValue value)
		{
			_cacheLock.EnterReadLock();

			try
			{
				CachedValue cachedObject;

				if (_keyDictionary.TryGetValue(key, out cachedObject))
				{
					cachedObject.AccessTick = CacheTicker.Current;
					value = cachedObject.Value;
					return true;
				}
				else
				{
					value = default(TValue);
					return false;
				}
			}
			finally
			{
				_cacheLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Get the stored values in the dictionary without updating the retention time
		/// </summary>
		public IEnumerable<TValue> Values
		{
			get
			{
				_cacheLock.EnterReadLock();

				try
				{
					var values = new List<TValue>(_keyDictionary.Count);

					foreach (var kvp in _keyDictionary)
					{
						values.Add(kvp.Value.Value);
					}

					return values;
				}
				finally
				{
					_cacheLock.ExitReadLock();
				}
			}
		}

		/// <summary>
		/// Remove an value from the cache
		/// </summary>
		/// <param name="key">The key to remove</param>
		/// <returns>False if the value was not in the dictionary to remove</returns>
		public bool Remove(TKey key)
		{
			_cacheLock.EnterWriteLock();

			try
			{
				return _keyDictionary.Remove(key);
			}
			finally
			{
				_cacheLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Get or set an item.
		/// </summary>
		/// <exception cref="KeyNotFoundException">Thrown if the key is isn't in dictionary</exception>
		public TValue this[TKey key]
		{
			get
			{
				_cacheLock.EnterReadLock();

				try
				{
					var cachedObject = _keyDictionary[key];
					cachedObject.AccessTick = CacheTicker.Current;
					return cachedObject.Value;
				}
				finally
				{
					_cacheLock.ExitReadLock();
				}
			}
			set
			{
				var cachedObject = new CachedValue(value);

				_cacheLock.EnterWriteLock();

				try
				{
					_keyDictionary[key] = cachedObject;
				}
				finally
				{
					_cacheLock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Gets the value if it is in cache or creates and insertes a new one if it does not exists
		/// </summary>
		/// <param name="key">The key to get the value of</param>
		/// <param name="predicate">A method that creates a new object and returns it</param>
		public TValue GetOrAdd(TKey key, Func<TValue> predicate)
		{
			_cacheLock.EnterReadLock();

			try
			{
				CachedValue cachedObject;

				if (_keyDictionary.TryGetValue(key, out cachedObject))
				{
					cachedObject.AccessTick = CacheTicker.Current;
					return cachedObject.Value;
				}
			}
			finally
			{
				_cacheLock.ExitReadLock();
			}

			_cacheLock.EnterUpgradeableReadLock();

			try
			{
				CachedValue cachedObject;

				if (!_keyDictionary.TryGetValue(key, out cachedObject))
				{
					cachedObject = new CachedValue(predicate());

					_cacheLock.EnterWriteLock();

					try
					{
						_keyDictionary[key] = cachedObject;
					}
					finally
					{
						_cacheLock.ExitWriteLock();
					}
				}
				else
				{
					cachedObject.AccessTick = CacheTicker.Current;
				}

				return cachedObject.Value;
			}
			finally
			{
				_cacheLock.ExitUpgradeableReadLock();
			}
		}

		/// <summary>
		/// Returns an enumerable containing the values of items in the dictionary. Does not refresh the retention time.
		/// </summary>
		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			_cacheLock.EnterReadLock();

			try
			{
				var dictionary = new Dictionary<TKey, TValue>(_keyDictionary.Count);

				foreach (var kvp in _keyDictionary)
				{
					dictionary.Add(kvp.Key, kvp.Value.Value);
				}

				return dictionary.GetEnumerator();
			}
			finally
			{
				_cacheLock.ExitReadLock();
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
