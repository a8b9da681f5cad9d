using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Cache {
    /// <summary>
    /// A cache provider object.
    /// </summary>
    /// <typeparam name="TKey">The type that is used as the key value. It has to be non-null.</typeparam>
    /// <typeparam name="TValue">The type that is used as the value. It has to be a class.</typeparam>
    public sealed class CacheProvider<TKey, TValue> : CacheBase where TValue : class {
        /// <summary>
        /// A delegate for overriding the default fetch behaviour, with <see cref="Task"/>.
        /// </summary>
        /// <param name="context">The initialization context when this cache provider is created.</param>
        /// <param name="key">The key-value of the cache.</param>
        /// <param name="value">The existing value of the cache, or the default value if not previously set.</param>
        /// <returns>The new value of the cache.</returns>
        public delegate Task<TValue> FetchCallbackAsync(object context, TKey key, TValue value);

        /// <summary>
        /// A delegate for overriding the default fetch behaviour, synchronously.
        /// </summary>
        /// <param name="key">The key-value of the cache.</param>
        /// <param name="value">The existing value of the cache, or the default value if not previously set.</param>
        /// <returns>The new value of the cache.</returns>
        public delegate TValue FetchCallback(TKey key, TValue value);

        // Immutable settings shared with every cache entry.
        private readonly FetchSettings _options;

        /// <summary>
        /// Constructs a new cache provider.
        /// </summary>
        /// <param name="fetch">The fetch callback delegate that is used for the default fetch behaviour.</param>
        /// <param name="options">The <see cref="Options"/> that further customizes the behaviour of this cache provider.</param>
        public CacheProvider(FetchCallbackAsync fetch, Options options) {
            // A null options object means all defaults: 2 seconds refresh, 1 second stale time, 4
            // hours expiry and a null default value.
            if (options == null) {
                options = new Options();
            }

            // Every interval is cut to whole milliseconds in an int, so each TimeSpan must stay
            // within int range in milliseconds. StaleMs is the refresh interval plus the stale
            // time, so with the defaults it is 2000 + 1000 = 3000 ms, and the 4 hour expiry gives
            // 14,400,000 ms.
            this._options = new FetchSettings(options.Context, fetch, (int)options.RefreshInterval.TotalMilliseconds, (int)options.Expires.TotalMilliseconds, (int)(options.RefreshInterval.TotalMilliseconds + options.StaleTime.TotalMilliseconds), options.DefaultValue);
        }

        /// <summary>
        /// Constructs a new cache provider on a synchronous fetch callback, with the default options.
        /// </summary>
        public CacheProvider(FetchCallback fetch) : this(fetch, (Options)null) {
        }

        /// <summary>
        /// Constructs a new cache provider on a synchronous fetch callback; expiry is in seconds, the other intervals in milliseconds.
        /// </summary>
        public CacheProvider(object context, FetchCallback fetch, int refreshIntervalInMs, int cleaninterval)
            : this(context, fetch, refreshIntervalInMs, cleaninterval, 1000) {
        }

        /// <summary>
        /// Constructs a new cache provider on a synchronous fetch callback; expiry is in seconds, the other intervals in milliseconds.
        /// </summary>
        public CacheProvider(object context, FetchCallback fetch, int refreshIntervalInMs, int cleaninterval, int timeout)
            : this(fetch, new Options { Context = context, RefreshInterval = TimeSpan.FromMilliseconds(refreshIntervalInMs), Expires = TimeSpan.FromSeconds(cleaninterval), StaleTime = TimeSpan.FromMilliseconds(timeout) }) {
        }

        /// <summary>
        /// Constructs a new cache provider on a synchronous fetch callback, timed by a <see cref="CachePolicy"/>.
        /// </summary>
        public CacheProvider(FetchCallback fetch, CachePolicy policy)
            : this(fetch, new Options { RefreshInterval = policy.Refresh, StaleTime = policy.Stale, Expires = policy.Expires }) {
        }

        /// <summary>
        /// Constructs a new cache provider on a synchronous fetch callback.
        /// </summary>
        public CacheProvider(FetchCallback fetch, Options options)
            : this((context, key, value) => Task.FromResult(fetch(key, value)), options) {
        }

        /// <summary>
        /// Options for constructing a new <see cref="CacheProvider{TKey, TValue}"/>.
        /// </summary>
        /// <seealso cref="CacheProvider{TKey, TValue}.CacheProvider(FetchCallbackAsync, Options)"/>
        public sealed class Options {
            private object _context;

            /// <summary>
            /// Context given when the default callback is invoked.
            /// </summary>
            public object Context {
                get { return this._context; }
                set { this._context = value; }
            }

            private TimeSpan _refreshInterval = new TimeSpan(0, 0, 2);

            /// <summary>
            /// <para>
            /// The amount of time that has to elapsed since the data was fetched, before requesting a get at your preference, with <see cref="CacheBehavior.Valid"/> will return the data from cache instead of doing a new request.
            /// </para>
            /// <para>
            /// Default values is 2 seconds.
            /// </para>
            /// </summary>
            public TimeSpan RefreshInterval {
                get { return this._refreshInterval; }
                set { this._refreshInterval = value; }
            }

            private TimeSpan _staleTime = new TimeSpan(0, 0, 1);

            /// <summary>
            /// <para>
            /// The amount of time that has to elapsed between <see cref="RefreshInterval"/> and <see cref="Expires"/>, before requesting a get at your preference, with <see cref="CacheBehavior.Stale"/> will return the data from cache instead of doing a new request.
            /// </para>
            /// <para>
            /// Default values is 1 second.
            /// </para>
            /// </summary>
            public TimeSpan StaleTime {
                get { return this._staleTime; }
                set { this._staleTime = value; }
            }

            private TimeSpan _expires = new TimeSpan(4, 0, 0);

            /// <summary>
            /// <para>
            /// The data is always refreshed if the cache is expired, and the default value is returned while the data is being fetched.
            /// </para>
            /// <para>
            /// This ensures that the data is refreshed on occasion, even if a call is running, continuously.
            /// </para>
            /// </summary>
            public TimeSpan Expires {
                get { return this._expires; }
                set { this._expires = value; }
            }

            private TValue _defaultValue;

            /// <summary>
            /// Default value returned on new entries, or if the fetch action throws <see cref="KeyNotFoundException"/>.
            /// </summary>
            public TValue DefaultValue {
                get { return this._defaultValue; }
                set { this._defaultValue = value; }
            }
        }

        // Internal object holding the parameters of the constructor, so that the cache entries
        // can access it.
        private sealed class FetchSettings {
            // Internal constructor
            internal FetchSettings(object context, FetchCallbackAsync fetch, int refreshInterval, int expires, int expired, TValue defaultValue) {
                this.Context = context;
                this.BaseRefreshMs = refreshInterval;
                this.CurrentRefreshMs = refreshInterval;
                this.ExpiresMs = expires;
                this.StaleMs = expired;
                this.DefaultValue = defaultValue;
                this.Fetch = fetch;
            }

            /// <summary>
            /// Context given when the default callback is invoked.
            /// </summary>
            internal readonly object Context;

            /// <summary>
            /// The amount of time (milliseconds), since last update of the data, during which it counts as <see cref="CacheBehavior.Valid"/>.
            /// </summary>
            internal readonly int BaseRefreshMs;

            // The adapted refresh interval (milliseconds), recalculated from the duration of the fetch operations.
            internal int CurrentRefreshMs;

            // Number of completed fetch operations, used to recalculate CurrentRefreshMs every tenth fetch.
            internal uint RefreshCounter;

            /// <summary>
            /// <para>
            /// The amount of time (milliseconds) since last update during which a call in <see cref="CacheBehavior.Stale"/> operation mode
            /// returns the previous result while the fetch method is running. After this time has elapsed, the call waits on the fetch method.
            /// </para>
            /// <para>
            /// This is <see cref="BaseRefreshMs"/> plus the stale time of the options.
            /// </para>
            /// </summary>
            internal readonly int StaleMs;

            // How long the value will live in the cache before the maintenance removes it.
            // A new entry for the same key starts again with the DefaultValue.
            internal readonly int ExpiresMs;

            /// <summary>
            /// Default value, if the fetch operation throws <see cref="KeyNotFoundException"/>.
            /// </summary>
            internal readonly TValue DefaultValue;

            /// <summary>
            /// Default callback for fetching the current data.
            /// </summary>
            internal readonly FetchCallbackAsync Fetch;
        }

        /// <summary>
        /// <para>
        /// Internal class for holding a key-value pair, and the data fetching operations.
        /// </para>
        /// <para>
        /// Handles the timing elapsed since the last data fetch, and the method for starting data updates when they're needed.
        /// </para>
        /// </summary>
        private sealed class CacheEntry {
            // Counter of the access requests that demand newer data.
            private long lastAccess;

            private readonly object updateLock = new object();

            // The value of lastAccess at the start of the last completed fetch.
            private long lastUpdateAccess;
            private readonly TKey key;
            private TValue value;
            private readonly FetchSettings options;

            // This is the task indicating the latest fetch of the data.
            // Completed or not, if there is no fetch operation running it's a completed task.
            private Task fetchTask;

            // Time of the last completed fetch, no data is in cache if set to 0.
            private long elapsedSincePreviousFetch;

            // Internal constructor
            internal CacheEntry(TKey key, FetchSettings options) {
                this.key = key;
                this.options = options;
                this.value = options.DefaultValue;
                // Zero means no data has been fetched yet. IsExpired treats such an entry as never
                // expired, so maintenance keeps it until it is fetched once.
                this.elapsedSincePreviousFetch = 0;
                this.fetchTask = Task.CompletedTask;
            }

            // Internal constructor for a pre-filled cache container.
            // If the value is known before hand, and needed across sessions etc.
            // The value will instantly get returned on the first use.
            internal CacheEntry(TKey key, TValue value, FetchSettings options) {
                this.key = key;
                this.options = options;
                this.value = value;
                // A pre-filled value counts as fetched now. It is served without a fetch until the
                // refresh interval passes.
                this.elapsedSincePreviousFetch = CacheTicker.Current;
                this.fetchTask = Task.CompletedTask;
            }

            // Determines whether the entry has data that is older than the expiry time.
            internal bool IsExpired() {
                // An entry is purged only after ExpiresMs has passed since its last completed
                // fetch. Reads that do not trigger a fetch do not extend its life.
                return this.elapsedSincePreviousFetch > 0 && CacheTicker.HasElapsed(this.elapsedSincePreviousFetch, this.options.ExpiresMs);
            }

            // Target is the expected operation mode
            // the result is the value that the mode was actually evaluated as.
            // This is the algorithm that tracks the timing of requests, and internal caching
            // issues the actual request that fetches data as the callback
            private CacheBehavior RequiresRefresh(CacheBehavior target, long? currentTime) {
                // Only Fresh and lower modes increment the counter, so a fetch that began before
                // this call cannot satisfy it. Other modes only read the counter and accept any
                // fetch already done.
                var accessIndex = target <= CacheBehavior.Fresh
                                                ? Interlocked.Increment(ref lastAccess)
                                                : Interlocked.Read(ref lastAccess);

                // Nothing newer was requested and the last fetch is recent enough, so no refresh is needed.
                if (accessIndex <= Interlocked.Read(ref lastUpdateAccess)
                    && !CacheTicker.HasElapsed(currentTime ?? CacheTicker.Current, this.elapsedSincePreviousFetch, this.options.CurrentRefreshMs)) {

                    return target > CacheBehavior.Fresh
                        ? CacheBehavior.Valid
                        : CacheBehavior.Fresh;
                }

                do {
                    Task delayed;
                    lock (this.updateLock) {
                        if (this.fetchTask.IsCompleted) {
                            // This is rechecked under the lock because another thread may have
                            // finished or started a fetch since the unlocked check. At most one
                            // fetch per entry runs at a time.
                            if (accessIndex > Interlocked.Read(ref lastUpdateAccess)
                                || CacheTicker.HasElapsed(this.elapsedSincePreviousFetch, this.options.CurrentRefreshMs)) {
                                // A faulted fetch also counts as completed. The next call that
                                // needs newer data therefore starts a new fetch instead of waiting
                                // on the failed one.
                                this.fetchTask = Task.Run(FetchAsync);
                            }
                            else {
                                return target > CacheBehavior.Fresh
                                    ? CacheBehavior.Valid
                                    : CacheBehavior.Fresh;
                            }
                        }

                        delayed = this.fetchTask;
                    }

                    // In Valid mode a caller waits only when the data is older than the base
                    // interval. Until then it gets the current value while the refresh runs in the
                    // background.
                    if (target == CacheBehavior.Valid && !CacheTicker.HasElapsed(this.elapsedSincePreviousFetch, this.options.BaseRefreshMs)) {
                        return CacheBehavior.Valid;
                    }
                    else if (target == CacheBehavior.Stale && !CacheTicker.HasElapsed(this.elapsedSincePreviousFetch, this.options.StaleMs)) {
                        return CacheBehavior.Stale;
                    }
                    else if (target >= CacheBehavior.Expired) {
                        return CacheBehavior.Expired;
                    }

                    try {
                        // This blocks the calling thread until the fetch ends. An exception from
                        // the callback, other than KeyNotFoundException, reaches the caller here.
                        delayed.GetAwaiter().GetResult();
                    }
                    catch (AggregateException ex) {
                        if (ex.InnerException != null) {
                            // This rethrows the inner exception with its original stack trace
                            // instead of the wrapper.
                            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        }
                        else {
                            throw;
                        }

                        return CacheBehavior.Expired;
                    }
                    // Wait again while the completed fetch started before this access.
                } while (accessIndex > Interlocked.Read(ref lastUpdateAccess));

                return CacheBehavior.Fresh;
            }

            // The asynchronous counterpart of RequiresRefresh, which awaits the running fetch instead of blocking on it.
            private async Task<CacheBehavior> RequiresRefreshAsync(CacheBehavior target, long? currentTime) {
                var accessIndex = target <= CacheBehavior.Fresh
                                                ? Interlocked.Increment(ref lastAccess)
                                                : Interlocked.Read(ref lastAccess);

                if (accessIndex <= Interlocked.Read(ref lastUpdateAccess)
                    && !CacheTicker.HasElapsed(currentTime ?? CacheTicker.Current, this.elapsedSincePreviousFetch, this.options.CurrentRefreshMs)) {

                    return target > CacheBehavior.Fresh
                        ? CacheBehavior.Valid
                        : CacheBehavior.Fresh;
                }

                do {
                    Task delayed;
                    lock (this.updateLock) {
                        if (this.fetchTask.IsCompleted) {
                            if (accessIndex > Interlocked.Read(ref lastUpdateAccess)
                                || CacheTicker.HasElapsed(this.elapsedSincePreviousFetch, this.options.CurrentRefreshMs)) {
                                this.fetchTask = Task.Run(FetchAsync);
                            }
                            else {
                                return target > CacheBehavior.Fresh
                                    ? CacheBehavior.Valid
                                    : CacheBehavior.Fresh;
                            }
                        }

                        delayed = this.fetchTask;
                    }

                    if (target == CacheBehavior.Valid && !CacheTicker.HasElapsed(this.elapsedSincePreviousFetch, this.options.BaseRefreshMs)) {
                        return CacheBehavior.Valid;
                    }
                    else if (target == CacheBehavior.Stale && !CacheTicker.HasElapsed(this.elapsedSincePreviousFetch, this.options.StaleMs)) {
                        return CacheBehavior.Stale;
                    }
                    else if (target >= CacheBehavior.Expired) {
                        return CacheBehavior.Expired;
                    }

                    try {
                        // Awaiting frees the thread while the fetch runs. ConfigureAwait(false)
                        // keeps the continuation off the caller's synchronization context.
                        await delayed.ConfigureAwait(false);
                    }
                    catch (AggregateException ex) {
                        if (ex.InnerException != null) {
                            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        }
                        else {
                            throw;
                        }

                        return CacheBehavior.Expired;
                    }
                } while (accessIndex > Interlocked.Read(ref lastUpdateAccess));

                return CacheBehavior.Fresh;
            }

            // Fetches a new value in the background and stores it in the cache.
            // Every tenth fetch the refresh interval is recalculated from the duration of the fetch,
            // so that slow fetch operations are started earlier.
            private async Task FetchAsync() {
                // The yield returns control to the caller before the callback runs. The callback
                // therefore never runs inside updateLock, and the task is stored in fetchTask
                // before any of its work happens.
                await Task.Yield();
                var start = CacheTicker.Current;
                // The counter is captured before the callback runs. A Fresh request that arrives
                // while the fetch runs stays newer than lastUpdateAccess, so that request waits
                // for another fetch.
                var accessIndex = Interlocked.Read(ref lastAccess);
                try {
                    // The current value is passed to the callback, so a fetch can build on the
                    // previous result. For a new entry, that value is the default value.
                    this.value = await this.options.Fetch.Invoke(this.options.Context, this.key, this.value).ConfigureAwait(false);
                }
                catch (KeyNotFoundException) {
                    // A KeyNotFoundException from the callback is not passed to waiters. It resets
                    // the value to the default and still counts as a completed fetch.
                    this.value = this.options.DefaultValue;
                }

                // The timestamp marks the end of the fetch, not its start. The refresh, stale and
                // expiry windows therefore count from when the data arrived.
                elapsedSincePreviousFetch = CacheTicker.Current;

                // The counter is published after the value and timestamp are written. A waiter
                // that sees the new index therefore also reads the new value.
                Interlocked.Exchange(ref lastUpdateAccess, accessIndex);

                // The counter is shared by all entries of this provider, not kept per key. The
                // interval is recalculated on the 1st, 11th, 21st and later such fetches.
                if (++this.options.RefreshCounter % 10 == 1) {
                    // The adapted interval is always between 0.75 and 0.9 of BaseRefreshMs. A slow
                    // fetch moves the next refresh earlier, down to that lower bound. For example,
                    // with a 2000 ms base, a fetch of 0 ms gives 1 - 250/2000 = 0.875, so 1750 ms.
                    // A fetch of 200 ms gives 1 - (300 + 250)/2000 = 0.725, which is raised to
                    // 0.75, so 1500 ms.
                    this.options.CurrentRefreshMs = (int)(this.options.BaseRefreshMs * Math.Max(Math.Min(1f - ((elapsedSincePreviousFetch - start) * 1.5f + 250f) / this.options.BaseRefreshMs, 0.9f), 0.75f));
                }

                // The completed task is set last, after the value and counters. A caller that
                // finds the fetch finished then sees consistent state.
                this.fetchTask = Task.CompletedTask;
            }

            // Marks the value as needing a refresh, causing the next call
            // to fetch new data.
            internal void Expire() {
                // Raising the counter above lastUpdateAccess makes the next call start a fetch.
                // Valid and Stale callers may still return the old value without waiting, while
                // they are within their windows.
                Interlocked.Increment(ref this.lastAccess);
            }

            // Evaluates the behavior, fetching data when needed, and returns the current value.
            internal TValue GetValue(CacheBehavior behavior) {
                this.RequiresRefresh(behavior, null);
                return this.value;
            }

            // The ConfigureAwait call is to prevent deadlocks, since we could be in the context of MVC that enforces sync-context restrictions.
            internal async Task<TValue> GetValueAsync(CacheBehavior behavior) {
                await this.RequiresRefreshAsync(behavior, null).ConfigureAwait(false);
                return this.value;
            }

            // Evaluates the behavior at the given timestamp, fetching data when needed, and returns the current value.
            internal TValue GetValueAt(CacheBehavior behavior, long timestamp) {
                this.RequiresRefresh(behavior, timestamp);
                return this.value;
            }

            // Asynchronously evaluates the behavior at the given timestamp, and returns the current value.
            internal async Task<TValue> GetValueAtAsync(CacheBehavior behavior, long timestamp) {
                await this.RequiresRefreshAsync(behavior, timestamp).ConfigureAwait(false);
                return this.value;
            }
        }

        /// <summary>
        /// Maintenance is requested as long as at least one entry exists, even if none of them has
        /// expired.
        /// </summary>
        protected internal override bool Dirty { get { return this.cache.Count > 0; } }

        // Thread-safe cache, since multiple threads will be adding/removing entrie at the same time for the most part.
        // Main benefit is that multiple values can be updated concurrently, while in the CacheBehavior.Valid it does
        // not wait for other values to update.
        private readonly ConcurrentDictionary<TKey, CacheEntry> cache = new ConcurrentDictionary<TKey, CacheEntry>();

        protected internal override void Maintenance() {
            // Keys are collected first and removed afterwards. A removed key gets a new entry,
            // starting from the default value, on its next GetOrAdd.
            var retained = new List<TKey>(this.cache.Count / 2);

            // Collects the expired values, to avoid keeping stale values of the cache.
            foreach (var kvp in this.cache) {
                if (kvp.Value.IsExpired()) {
                    retained.Add(kvp.Key);
                }
            }

            // Remove the values that are no longer required.
            foreach (var item in retained) {
                // The removed entry's value is discarded. A fetch still running on it completes on
                // the detached entry only.
                this.cache.TryRemove(item, out _);
            }
        }

        /// <summary>
        /// Get the latest fresh value from the cache.
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        /// <exception cref="KeyNotFoundException">The key is not found in the cache, it has to be added with <see cref="Add(TKey)"/> first.</exception>
        public TValue Get(TKey key, CacheBehavior behavior) {
            if (this.cache.TryGetValue(key, out var value)) {
                return value.GetValue(behavior);
            }

            // Get never creates an entry, unlike GetOrAdd. The key must have been added before.
            throw new KeyNotFoundException();
        }

        /// <summary>
        /// An asynchronous operation that gets the latest fresh value from the cache.
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        /// <exception cref="KeyNotFoundException">The key is not found in the cache, it has to be added with <see cref="Add(TKey)"/> first.</exception>
        public Task<TValue> GetAsync(TKey key, CacheBehavior behavior) {
            if (this.cache.TryGetValue(key, out var value)) {
                return value.GetValueAsync(behavior);
            }

            throw new KeyNotFoundException();
        }

        /// <summary>
        /// A synchronous operation to add a cache entry, to fetch a value in the future.
        /// <para>Required in cases where the data might potentially take priority, or need to be processed(pre-populated) prior to first access.</para>
        /// </summary>
        /// <param name="key">The key to add to the cache.</param>
        /// <returns><see langword="true"/> if the value with <paramref name="key"/> was added, or <see langword="false"/> otherwise.</returns>
        public bool Add(TKey key) {
            // This returns false when the key already exists, and the existing entry and its value
            // are kept.
            return this.cache.TryAdd(key, new CacheEntry(key, this._options));
        }

        /// <summary>
        /// A synchronous operation to add a cache entry, to fetch a value in the future.
        /// <para>If the entry was present in the cache, it is not replaced by this operation, use <see cref="AddOrReplace(TKey, TValue)"/> if this is the desired behavior.</para>
        /// </summary>
        /// <param name="key">The key to add to the cache.</param>
        /// <param name="value">The value associated with <paramref name="key"/> to add to the cache.</param>
        public void Add(TKey key, TValue value) {
            // An existing entry is left unchanged, and the given value is ignored in that case.
            this.cache.TryAdd(key, new CacheEntry(key, value, this._options));
        }

        /// <summary>
        /// <para>Blocking operation to get the latest fresh value from the cache.</para>
        /// <para>If the value did not exist prior to this call, it is added to the cache.</para>
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        public TValue GetOrAdd(TKey key, CacheBehavior behavior) {
            // Under a race the factory may run more than once, but only one entry is stored and
            // used by all callers.
            return this.cache.GetOrAdd(key, k => new CacheEntry(k, this._options)).GetValue(behavior);
        }

        /// <summary>
        /// <para>An asynchronous operation to get the latest fresh value from the cache.</para>
        /// <para>If the value did not exist prior to this call, it is added to the cache.</para>
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        public Task<TValue> GetOrAddAsync(TKey key, CacheBehavior behavior) {
            return this.cache.GetOrAdd(key, k => new CacheEntry(k, this._options)).GetValueAsync(behavior);
        }


        /// <summary>
        /// <para>Blocking operation to get the latest fresh value from the cache.</para>
        /// <para>If the value did not exist prior to this call, it is added to the cache.</para>
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <param name="timestamp">The timestamp of the request, provided by <see cref="CacheTicker.Current">CacheTicker.Current</see>.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        public TValue GetOrAdd(TKey key, CacheBehavior behavior, long timestamp) {
            return this.cache.GetOrAdd(key, k => new CacheEntry(k, this._options)).GetValueAt(behavior, timestamp);
        }

        /// <summary>
        /// An asynchronous operation to get the latest fresh value from the cache.
        /// <para>If the value did not exist prior to this call, it is added to the cache.</para>
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <param name="timestamp">The timestamp of the request, provided by <see cref="CacheTicker.Current">CacheTicker.Current</see>.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        public Task<TValue> GetOrAddAsync(TKey key, CacheBehavior behavior, long timestamp) {
            return this.cache.GetOrAdd(key, k => new CacheEntry(k, this._options)).GetValueAtAsync(behavior, timestamp);
        }

        /// <summary>
        /// Get the latest fresh value from the cache.
        /// <para>If the value did not exist prior to this call, it is added to the cache.</para>
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="value">The value associated with <paramref name="key"/> to add to the cache, if it does not exist.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        public TValue GetOrAdd(TKey key, TValue value, CacheBehavior behavior) {
            // The given value is used only when the entry is created. An existing entry returns
            // its own value.
            return this.cache.GetOrAdd(key, k => new CacheEntry(k, value, this._options)).GetValue(behavior);
        }

        /// <summary>
        /// An asynchronous operation to get the latest fresh value from the cache.
        /// <para>If the value did not exist prior to this call, it is added to the cache.</para>
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="value">The value associated with <paramref name="key"/> to add to the cache, if it does not exist.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        public Task<TValue> GetOrAddAsync(TKey key, TValue value, CacheBehavior behavior) {
            return this.cache.GetOrAdd(key, k => new CacheEntry(k, value, this._options)).GetValueAsync(behavior);
        }


        /// <summary>
        /// Get the latest fresh value from the cache.
        /// <para>If the value did not exist prior to this call, it is added to the cache.</para>
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="value">The value associated with <paramref name="key"/> to add to the cache, if it does not exist.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <param name="timestamp">The timestamp of the request, provided by <see cref="CacheTicker.Current">CacheTicker.Current</see>.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        public TValue GetOrAdd(TKey key, TValue value, CacheBehavior behavior, long timestamp) {
            return this.cache.GetOrAdd(key, k => new CacheEntry(k, value, this._options)).GetValueAt(behavior, timestamp);
        }

        /// <summary>
        /// An asynchronous operation to get the latest fresh value from the cache.
        /// <para>If the value did not exist prior to this call, it is added to the cache.</para>
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <param name="value">The value associated with <paramref name="key"/> to add to the cache, if it does not exist.</param>
        /// <param name="behavior">The <see cref="CacheProvider{TKey, TValue}"/> calling mode.</param>
        /// <param name="timestamp">The timestamp of the request, provided by <see cref="CacheTicker.Current">CacheTicker.Current</see>.</param>
        /// <returns>The associated value of <paramref name="key"/> in the cache.</returns>
        public Task<TValue> GetOrAddAsync(TKey key, TValue value, CacheBehavior behavior, long timestamp) {
            return this.cache.GetOrAdd(key, k => new CacheEntry(k, value, this._options)).GetValueAtAsync(behavior, timestamp);
        }

        /// <summary>
        /// Add or replace the existing cache entry of <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The key to add/replace the cache entry of.</param>
        /// <param name="value">The value associated with <paramref name="key"/>.</param>
        public void AddOrReplace(TKey key, TValue value) {
            // The old entry is replaced together with its timing and counters. The new value
            // counts as fetched now.
            this.cache[key] = new CacheEntry(key, value, this._options);
        }

        /// <summary>
        /// Mark every cache entry as needing a refresh.
        /// </summary>
        public void Expire() {
            // This only marks entries. No fetch starts until each entry is next read.
            foreach (var kvp in this.cache) {
                kvp.Value.Expire();
            }
        }

        /// <summary>
        /// Mark the entry for key <paramref name="key"/> as needing a refresh.
        /// </summary>
        /// <param name="key">The key to find in the cache.</param>
        public void Expire(TKey key) {
            // An unknown key is ignored, and no entry is created.
            if (this.cache.TryGetValue(key, out var value)) {
                value.Expire();
            }
        }
    }
}
