using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Cache
{
	/// <summary>
	/// A set of <see cref="CacheBase"/> object that can be processed as one.
	/// </summary>
	public class CacheList<T> : CacheBase, System.Collections.Generic.IEnumerable<T> where T : class
	{
		/// <summary>
		/// Synchronizes a list with a remote cache
		/// </summary>
		/// <param name="context">An object that helps the caller syncronize the object</param>
		public delegate void SynchronizeCallback(SynchronizeContext context);

		/// <summary>
		/// An object to help the caller syncronize a list
		/// </summary>
		public class SynchronizeContext
		{
			private readonly HashSet<T> _existing;
			private HashSet<T> _working;
			private readonly bool _expired;

			/// <summary>
			/// Was the cache expired when the context before the synchronization
			/// </summary>
			public bool Expired { get { return _expired; } }

			internal SynchronizeContext(HashSet<T> existing, bool expired)
			{
				_existing = existing;
				_expired = expired;
			}

			internal HashSet<T> Results { get { return _working ?? _existing; } }

			/// <summary>
			/// Values to syncronize into the list
			/// </summary>
			public IEnumerable<T> Values { get { return _working ?? _existing; } }

			/// <summary>
			/// Removes all values from the list
			/// </summary>
			public void Clear()
			{
				_working = new HashSet<T>();
			}

			/// <summary>
			/// Adds a value to the synchronized list
			/// </summary>
			public bool Add(T value)
			{
				if (_working == null) _working = _existing != null ? new HashSet<T>(_existing) : new HashSet<T>();

				try 
				{
					_working.Add(value);
					return true;
				}
				catch 
				{
					// No Op
				}
				return false;
			}

			/// <summary>
			/// Removes a value from the list
			/// </summary>
			public bool Remove(T value)
			{
				if (_working == null) _working = _existing != null ? new HashSet<T>(_existing) : new HashSet<T>();
				return _working.Remove(value);
			}
		}

		private long _lastRefreshTicks;
		private HashSet<T> _cacheContainer = new HashSet<T>();
		private readonly ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
		private Task _updateTask;
		private readonly object _taskLocker = new object();
		private readonly int _refreshInterval;
		private readonly int _expirationInterval;
		private readonly int _staleTimeout;
		private long _refreshCount;
		private long _capturedRefreshCount;
		private readonly SynchronizeCallback _synchronize;

		/// <summary>
		/// If the object has expired
		/// </summary>
		public bool Expired { get { return Cache.CacheTicker.HasElapsed(_lastRefreshTicks, _expirationInterval); } }

		/// <summary>
		/// If the object should be refreshed
		/// </summary>
		public bool Refresh { get { return Cache.CacheTicker.HasElapsed(_lastRefreshTicks, _refreshInterval); } }

		protected internal override bool Dirty { get { return Expired; } }

		/// <summary>
		/// The cached items after synchronizing when needed
		/// </summary>
		private HashSet<T> SyncedContainer
		{
			get
			{
				SyncValue();
				return _cacheContainer;
			}
		}

		/// <summary>
		/// Create a list cache
		/// </summary>
		/// <param name="sync">A method to call when the cache should be sychronized. This method is called in a seperate task to let the "live" values continue to be available.</param>
		public CacheList(SynchronizeCallback sync)
			: this(sync, 250)
		{ }

		/// <summary>
		/// Create a list cache
		/// </summary>
		/// <param name="sync">A method to call when the cache should be sychronized. This method is called in a seperate task to let the "live" values continue to be available.</param>
		/// <param name="refreshIntervalInMs">The number in milliseconds before the value of the key should be refreshed.</param>
		public CacheList(SynchronizeCallback sync, int refreshIntervalInMs)
			: this(sync, refreshIntervalInMs, 14400)
		{ }

		/// <summary>
		/// Create a list cache
		/// </summary>
		/// <param name="sync">A method to call when the cache should be sychronized. This method is called in a seperate task to let the "live" values continue to be available.</param>
		/// <param name="refreshIntervalInMs">The number in milliseconds before the value of the key should be refreshed.</param>
		/// <param name="expiresAfter">The number of seconds after the last access that the key will be removed from the cache.</param>
		public CacheList(SynchronizeCallback sync, int refreshIntervalInMs, int expiresAfter)
			: this(sync, refreshIntervalInMs, expiresAfter, 0)
		{ }

		/// <summary>
		/// Create a list cache
		/// </summary>
		/// <param name="sync">A method to call when the cache should be sychronized. This method is called in a seperate task to let the "live" values continue to be available.</param>
		/// <param name="refreshIntervalInMs">The number in milliseconds before the value of the key should be refreshed.</param>
		/// <param name="expiresAfter">The number of seconds after the last access that the key will be removed from the cache.</param>
		/// <param name="staleTimeInMs">If this time has elapsed since the last refresh and the refresh interval has passed wait for the cache to refresh.</param>
		public CacheList(SynchronizeCallback sync, int refreshIntervalInMs, int expiresAfter, int staleTimeInMs)
		{
			if (sync == null) throw new ArgumentNullException("sync");

			_synchronize = sync;
			_refreshInterval = refreshIntervalInMs;
			_expirationInterval = expiresAfter * 1000;
			_staleTimeout = refreshIntervalInMs + staleTimeInMs;
			_lastRefreshTicks = CacheTicker.Current - _staleTimeout - 1;
		}

		/// <summary>
		/// If the cache has expired remove it from memory
		/// </summary>
		protected internal override void Maintenance()
		{
			lock (_cacheLock)
			{
				if (!Expired) return;

				if (_cacheContainer.Count > 0)
				{
					// If something happened lets reset it... the SynchronizeCallback will need make sure this 
					// isn't called again without being expired
					_cacheContainer = new HashSet<T>();
				}
			}
		}

		/// <summary>
		/// Expires the cache sending its contents to sync again
		/// </summary>
		public void Expire()
		{
			Interlocked.Increment(ref _refreshCount);
		}

		/// <summary>
		/// Refresh the item in cache
		/// </summary>
		private void SyncCache()
		{
			lock (_cacheLock)
			{
				var context = new SynchronizeContext(_cacheContainer, Expired);
				var capturedRefreshCount = Interlocked.Read(ref _refreshCount);
				_synchronize(context);
				_cacheContainer = context.Results;
				_lastRefreshTicks = CacheTicker.Current;
				Interlocked.Exchange(ref _capturedRefreshCount, capturedRefreshCount);
			}
		}

		private void SyncValue()
		{
			var refreshCount = Interlocked.Read(ref _refreshCount);
			var wait = refreshCount > Interlocked.Read(ref _capturedRefreshCount) || CacheTicker.HasElapsed(_lastRefreshTicks, _refreshInterval);

			while (wait)
			{
				Task future = null;

				lock (_taskLocker)
				{
					if (_updateTask == null || _updateTask.IsCompleted)
					{
						if (refreshCount > Interlocked.Read(ref _capturedRefreshCount))
						{
							_updateTask = Task.Factory.StartNew(SyncCache);
						}
						else
						{
							var tick = CacheTicker.Current;

							if (CacheTicker.HasElapsed(tick, _lastRefreshTicks, _refreshInterval))
							{
								_updateTask = Task.Factory.StartNew(SyncCache);

								// The cache needs to wait for the return if the timeout has elapsed
								if (!CacheTicker.HasElapsed(tick, _lastRefreshTicks, _staleTimeout)) return;
							}
							else return;
						}
					}
					// A refresh is already running: keep serving the live values unless a sync was requested or they are stale
					else if (refreshCount <= Interlocked.Read(ref _capturedRefreshCount) && !CacheTicker.HasElapsed(_lastRefreshTicks, _staleTimeout)) return;

					future = _updateTask;
				}

				// Should only get here if requesting a cache sync
				future.Wait();
				wait = refreshCount > Interlocked.Read(ref _capturedRefreshCount);
			}
		}

		/// <summary>
		/// Indicates if the list contains an item
		/// </summary>
		public bool Contains(T item)
		{
			return SyncedContainer.Contains(item);
		}

		/// <summary>
		/// Count of the items in the list
		/// </summary>
		public int Count
		{
			get { return SyncedContainer.Count; }
		}

		/// <summary>
		/// Items in the cache
		/// </summary>
		public System.Collections.Generic.ICollection<T> Items { get { return SyncedContainer; } }

		#region IEnumerable implementation

		/// <summary>
		/// Get an enumerator that return all of the items add to the list
		/// </summary>
		public System.Collections.Generic.IEnumerator<T> GetEnumerator()
		{
			return SyncedContainer.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return SyncedContainer.GetEnumerator();
		}

		#endregion
	}
}
