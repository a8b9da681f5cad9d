using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Cache
{
    public sealed partial class CacheSynchronizer<TValue> : CacheBase, IDisposable where TValue : class
    {
        #region Read Only Nested Types

        public delegate TValue ExpiredCallback(object context, TValue cache);

        public delegate TValue SynchronizeCallback(object context, TValue cache);

        public delegate Task<TValue> SynchronizeCallbackAsync(object context, TValue cache);

        /// <summary>
        ///     Wraps a synchronous Synchronize Callback as an asynchronous one.
        /// </summary>
        private sealed class CallbackInvoker
        {
            public SynchronizeCallback callback;

            internal Task<TValue> InvokeAsync(object context, TValue cache)
            {
                return Task.FromResult(callback(context, cache));
            }
        }

        /// <summary>
        ///     Determines when a Cache Synchronize should fire and Synchronizes the Cache Value.
        /// </summary>
        public sealed class AutoRefresh : IDisposable
        {
            #region Instance Member Variables

            private readonly CacheSynchronizer<TValue> _synchronizer;
            private readonly Timer _timer;
            private readonly int _staleInterval;
            private bool _disposedValue;

            #endregion Instance Member Variables

            #region Constructors

            internal AutoRefresh(CacheSynchronizer<TValue> sync, int staleIntervalInMs)
            {
                _synchronizer = sync;
                // Created disabled; nothing runs until Reschedule is called after the first sync.
                _timer = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                _staleInterval = staleIntervalInMs;
            }

            #endregion Constructors

            #region Methods

            private Task InternalSynchronize(object state)
            {
                try
                {
                    // Background refresh asks only for Valid without waiting, so it starts a run
                    // only when the value is old enough or a version is pending.
                    return _synchronizer.InternalSynchronizeAsync(CacheBehavior.Valid, true, false);
                }
                catch
                {
                    return Task.CompletedTask;
                }
            }

            internal void Reschedule()
            {
                /* dont schedule if the value was not accessed within the Expires time */
                if (CacheTicker.HasElapsed(_synchronizer._synchronized, _synchronizer._expires, _synchronizer._expiresInMs))
                {
                    return;
                }

                /*
                 * Schedule Timer 
                 */

                int time;
                /* If the last access is older than the Stale Interval, wait the stale interval minus the part of the Refresh Interval past the withdraw threshold */
                if (CacheTicker.HasElapsed(_synchronizer._synchronized, _synchronizer._expires, _synchronizer._synchronizeStaleInterval))
                    time = _staleInterval - (_synchronizer._synchronizeRetryInterval - _synchronizer._synchronizeWithdrawThreshold);
                else
                    time = _synchronizer._synchronizeWithdrawThreshold;
                // A one-shot timer; each completed run schedules the next one.
                _timer.Change(time, -1);
            }

            #region Dispose

            private void InternalDispose(bool disposing)
            {
                if (!_disposedValue)
                {
                    if (disposing)
                    {
                        _timer.Dispose();
                    }
                    _disposedValue = true;
                }
            }

            public void Dispose()
            {
                InternalDispose(true);
                GC.SuppressFinalize(this);
            }

            private void TimerCallback(object state)
            {
                InternalSynchronize(state);
            }

            #endregion Dispose

            #endregion Methods
        }

        #endregion Read Only Nested Types

        #region Instance Member Variables

        // autorefresh props
        private readonly AutoRefresh _auto;

        private object _context;
        private long _expires;
        private readonly int _expiresInMs;
        private readonly ExpiredCallback _expiredCallback;
        private volatile TValue _objectRef;

        private readonly SynchronizeCallbackAsync _synchronizeCallback;

        private readonly SemaphoreSlim _synchronizingLock = new SemaphoreSlim(1, 1);

        private Task _synchronizingTask;

        /* When the Previous Synchronization Occurred */
        private long _synchronized;

        /* The Synchronized version required to consider the cache current for "Valid" (non fresh) operations. */
        private long _synchronizedValid;

        private readonly int _synchronizeRetryInterval;
        private readonly int _synchronizeStaleInterval;
        private int _synchronizeWithdrawThreshold;
        private volatile bool _synchronizing404;
        private long _synchronizingVersion;
        private long _flushVersion;
        private readonly object _syncLock = new object();
        private bool _retryOnCancelException = true;

        #endregion Instance Member Variables

        #region Constructors

        public CacheSynchronizer(SynchronizeCallback sync) : this(sync, null)
        {
            /* overload */
        }

        public CacheSynchronizer(object context, SynchronizeCallback sync) : this(sync, new Options { Context = context })
        {
            /* overload */
        }

        public CacheSynchronizer(object context, SynchronizeCallback sync, int refreshIntervalInMs) : this(sync, new Options { Context = context, RefreshInterval = TimeSpan.FromMilliseconds(refreshIntervalInMs) })
        {
            /* overload */
        }

        /// <summary>
        /// expiresAfter is in seconds, unlike the other intervals, which are in milliseconds.
        /// </summary>
        public CacheSynchronizer(object context, SynchronizeCallback sync, int refreshIntervalInMs, int expiresAfter) : this(sync, new Options { Context = context, RefreshInterval = TimeSpan.FromMilliseconds(refreshIntervalInMs), Expires = TimeSpan.FromSeconds(expiresAfter) })
        {
            /* overload */
        }

        public CacheSynchronizer(object context, SynchronizeCallback sync, int refreshIntervalInMs, int expiresAfter, int staleTimeInMs) : this(sync, new Options { Context = context, RefreshInterval = TimeSpan.FromMilliseconds(refreshIntervalInMs), StaleTime = TimeSpan.FromMilliseconds(staleTimeInMs), Expires = TimeSpan.FromSeconds(expiresAfter) })
        {
            /* overload */
        }

        public CacheSynchronizer(SynchronizeCallback sync, Options options) : this(new CallbackInvoker { callback = sync }.InvokeAsync, options)
        {
            /* overload */
        }

        public CacheSynchronizer(SynchronizeCallbackAsync sync) : this(sync, new Options())
        {
            /* overloaded constructor */
        }

        public CacheSynchronizer(SynchronizeCallbackAsync sync, Options options)
        {
            if (options == null)
                options = new Options();

            _synchronizeCallback = sync;
            _expiredCallback = options.Expired;
            _context = options.Context;

            /* Setup Thresholds (in milliseconds) */
            _synchronizeRetryInterval = (int)options.RefreshInterval.TotalMilliseconds;
            // Starts at 90% of the refresh interval, e.g. 1800 ms for 2 s, and is adjusted after
            // each run.
            _synchronizeWithdrawThreshold = (int)(_synchronizeRetryInterval * 0.9f);
            // Stale ends at refresh interval plus stale time, e.g. 2000 + 1000 = 3000 ms with the
            // defaults.
            _synchronizeStaleInterval = _synchronizeRetryInterval + (int)options.StaleTime.TotalMilliseconds;
            _expiresInMs = (int)options.Expires.TotalMilliseconds;

            /* Setup Minimum Synchronize Threshold. */
            _synchronized = 0;
            _objectRef = options.InitialValue;
            _synchronizingTask = Task.CompletedTask;
            // With AutoRefreshStaleInterval left at zero, the background stale interval falls back
            // to StaleTime.
            _auto = options.AutoRefresh ? new AutoRefresh(this, (int)(options.AutoRefreshStaleInterval == TimeSpan.Zero ? options.StaleTime : options.AutoRefreshStaleInterval).TotalMilliseconds) : null;
        }

        #endregion Constructors

        #region Read Only Properties

        /// <summary>
        ///     Determine if the Cache Object is Expired. This considers if InternalSynchronize has been called at least once.
        /// </summary>
        public bool Expired
        {
            get
            {
                // Never expired before the first sync, nor while a run is in progress.
                if (_synchronized > 0)
                    if (_synchronizingTask.IsCompleted)
                        return CacheTicker.HasElapsed(_synchronized, _expiresInMs);
                return false;
            }
        }

        #endregion Read Only Properties

        #region Properties

        public bool RetryOnCancelException
        {
            get => this._retryOnCancelException;
            set => this._retryOnCancelException = value;
        }

        public object Context
        {
            get { return _context; }
            set { _context = value; }
        }

        public sealed class Options
        {
            public object Context { get; set; }

            public ExpiredCallback Expired { get; set; }

            public TimeSpan RefreshInterval { get; set; } = new TimeSpan(0, 0, 2);

            public TimeSpan StaleTime { get; set; } = new TimeSpan(0, 0, 1);

            public TimeSpan Expires { get; set; } = new TimeSpan(4,0,0);

            public bool AutoRefresh { get; set; }

            public TimeSpan AutoRefreshStaleInterval { get; set; } = TimeSpan.Zero;

            public TValue InitialValue { get; set; }
        }

        #endregion Properties

        #region Methods

        protected internal override bool IsDirty(long now)
        {
            if (_synchronized > 0)
                if (_synchronizingTask.IsCompleted)
                    return CacheTicker.HasElapsed(now, _synchronized, _expiresInMs);
            return false;
        }

        protected internal override void Maintenance()
        {
            // Takes the same semaphore as a run, so the expired callback never races with the
            // synchronize callback.
            _synchronizingLock.Wait();
            try
            {
                if (!Expired)
                    return;

                // Without an expired callback, an expired value is dropped to null.
                _objectRef = _expiredCallback == null ? default : _expiredCallback(_context, _objectRef);
            }
            finally
            {
                _synchronizingLock.Release();
            }
        }

        private async Task InternalSynchronize()
        {
            // Yields first so the caller holding _syncLock gets the task back before any callback
            // work runs on its thread.
            await Task.Yield();
            await _synchronizingLock.WaitAsync().ConfigureAwait(false);

            long curVersion = 0;
            try
            {
                long synchronizeStarted = CacheTicker.Current;

                /* Read and capture the current version, so that InternalSynchronizing can skip updates after a Flush occurs */
                curVersion = Interlocked.Read(ref _synchronizingVersion);
                // Records the version this run covers; waiters at or below it rethrow its failure
                // instead of looping.
                _ = Interlocked.Exchange(ref _flushVersion, curVersion);

                // After Clear, the value passes through the expired callback, or becomes null
                // without one, before the callback sees it.
                if (_synchronizing404)
                {
                    _objectRef = _expiredCallback == null ? default : _expiredCallback(_context, _objectRef);
                    _synchronizing404 = false;
                }

                var res = await _synchronizeCallback(_context, _objectRef).ConfigureAwait(false);
                _objectRef = res;

                _synchronized = CacheTicker.Current;
                // Marks every version up to curVersion as synchronized; requests made during the
                // run keep a higher version and cause another run.
                _ = Interlocked.Exchange(ref this._synchronizedValid, curVersion);

                /* Adjust _synchronizeWithdrawThreshold based on performance */
                _synchronizeWithdrawThreshold = (int)(_synchronizeRetryInterval * Math.Max(Math.Min(1f - ((_synchronized - synchronizeStarted) * 1.5f + 250f) / _synchronizeRetryInterval, 0.9f), 0.75f));
            }
            catch
            {
                // A failed run gives up the version it claimed, so waiters that asked for this
                // version see it as still unsynchronized and try again; it only advances if no
                // Expire, Clear or Fresh request moved it meanwhile.
                _ = Interlocked.CompareExchange(ref _synchronizingVersion, curVersion + 1, curVersion);
                throw;
            }
            finally
            {
                _synchronizingLock.Release();
                // Reset after the semaphore is released so the next check under _syncLock can
                // start a new run.
                _synchronizingTask = Task.CompletedTask;
                // The next background refresh is scheduled from the new _synchronized time,
                // whether or not this run failed.
                _auto?.Reschedule();
            }
        }

        /// <summary>
        ///     Expire the Cache.
        /// </summary>
        public void Expire()
        {
            // Only raises the required version; the next Fresh or Valid read sees it as
            // unsynchronized and starts a run.
            _ = Interlocked.Increment(ref _synchronizingVersion);
        }

        /// <summary>
        ///     Clear the Cache
        /// </summary>
        public void Clear()
        {
            _ = Interlocked.Increment(ref _synchronizingVersion);
            // Like Expire, but the next run first passes the value through the expired callback,
            // or drops it.
            this._synchronizing404 = true;
        }

        #region Synchronous Methods

        /// <summary>
        ///     Refresh the Cache if necessary.
        /// </summary>
        public void Refresh()
        {
            Refresh(true, false);
        }

        /// <summary>
        ///     Refresh the Cache if necessary.
        /// </summary>
        /// <param name="wait">Wait for Cache Results to finish before returning.</param>
        public void Refresh(bool wait)
        {
            Refresh(wait, false);
        }

        /// <summary>
        ///     Refresh the Cache if necessary.
        /// </summary>
        /// <param name="wait">Wait for Cache Results to finish before returning.</param>
        /// <param name="accessed">True will Update the LastAccessed time to Now.</param>
        public void Refresh(bool wait, bool accessed)
        {
            InternalSynchronize(CacheBehavior.Fresh, wait, accessed);
        }

        private CacheBehavior InternalSynchronize(CacheBehavior behavior, bool wait = true, bool accessed = true)
        {
            /* 
             * Fresh requests increment _synchronizingVersion, so that a synchronization
             * covering this version is required before the value is considered fresh.
             */
            long curVersion = (behavior <= CacheBehavior.Fresh ? Interlocked.Increment(ref this._synchronizingVersion) : Interlocked.Read(ref this._synchronizingVersion));

            /* Process this if the requested version is newer than the last synchronized version or if we are expired */
            bool needSynchronize = curVersion > Interlocked.Read(ref this._synchronizedValid) || CacheTicker.HasElapsed(_synchronized, _synchronizeWithdrawThreshold);

            // Records last access; AutoRefresh stops rescheduling once this is older than the
            // expiry time.
            if (accessed)
                _ = Interlocked.Exchange(ref _expires, CacheTicker.Current);


            /* Dont need to check expires previous since we are fresh and have nothing expired. */
            if (!needSynchronize)
                return behavior > CacheBehavior.Fresh ? CacheBehavior.Valid : CacheBehavior.Fresh;

            do
            {
                Task task;
                /* HERE IS WHERE THREADS CADDLE UP WHEN CACHE IS COLD */
                lock (this._syncLock)
                {
                    /* need to check needSynchronize again, state may have changed since last check */
                    if (this._synchronizingTask.IsCompleted)
                    {
                        if (curVersion > Interlocked.Read(ref _synchronizedValid) || CacheTicker.HasElapsed(_synchronized, _synchronizeWithdrawThreshold))
                            _synchronizingTask = Task.Run(InternalSynchronize);
                        else
                            return behavior > CacheBehavior.Fresh ? CacheBehavior.Valid : CacheBehavior.Fresh;
                    }

                    task = _synchronizingTask;
                }

                /* check validation status if not waiting or if Valid is acceptable */
                if ((!wait || behavior >= CacheBehavior.Valid) && !CacheTicker.HasElapsed(_synchronized, _synchronizeRetryInterval))
                    return CacheBehavior.Valid;

                /* check stale status if not waiting or if Stale is acceptable */
                if ((!wait || behavior >= CacheBehavior.Stale) && !CacheTicker.HasElapsed(_synchronized, _synchronizeStaleInterval))
                    return CacheBehavior.Stale;

                if (!wait || behavior >= CacheBehavior.Expired)
                    return CacheBehavior.Expired;

                /* wait for the task to complete first */
                try
                {
                    // Blocks the calling thread until the shared run finishes.
                    task.GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    // only rethrow if the failed synchronization already covered our version
                    if (curVersion <= Interlocked.Read(ref _flushVersion))
                        if (e is AggregateException outerAggException && e.InnerException != null)
                        {
                            // With RetryOnCancelException set, cancellations never propagate; the
                            // loop runs again while the version is not covered.
                            if (this._retryOnCancelException && outerAggException.InnerException is OperationCanceledException)
                            {
                                // let it go, the synchronization is evaluated again
                            }
                            else
                            {
                                // Rethrows the inner exception with its original stack trace; the
                                // return after it is never reached.
                                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                                return CacheBehavior.Expired;
                            }
                        }
                        else
                        if (this._retryOnCancelException && e is OperationCanceledException)
                        {
                            // let it go, the synchronization is evaluated again
                        }

                        else
                            throw;
                }

                // Age is not checked again here; only version coverage keeps the loop going.
                needSynchronize = curVersion > Interlocked.Read(ref _synchronizedValid);
            }
            while (needSynchronize);

            return CacheBehavior.Fresh;
        }

        #endregion Synchronous Methods

        #region Asynchronous Methods

        /// <summary>
        ///     Refresh the Cache if necessary.
        /// </summary>
        public Task RefreshAsync()
        {
            return RefreshAsync(true, false);
        }

        /// <summary>
        ///     Refresh the Cache if necessary.
        /// </summary>
        /// <param name="wait">Wait for Cache Results to finish before returning.</param>
        public Task RefreshAsync(bool wait)
        {
            return RefreshAsync(wait, false);
        }

        /// <summary>
        ///     Refresh the Cache if necessary.
        /// </summary>
        /// <param name="wait">Wait for Cache Results to finish before returning.</param>
        /// <param name="accessed">True will Update the LastAccessed time to Now.</param>
        public Task RefreshAsync(bool wait, bool accessed)
        {
            return InternalSynchronizeAsync(CacheBehavior.Fresh, wait, accessed);
        }

        private async Task<CacheBehavior> InternalSynchronizeAsync(CacheBehavior behavior, bool wait = true, bool accessed = true)
        {
            // Same protocol as the synchronous path, but awaits the shared run instead of blocking
            // on it.
            long curVersion = (behavior <= CacheBehavior.Fresh ? Interlocked.Increment(ref this._synchronizingVersion) : Interlocked.Read(ref this._synchronizingVersion));

            /* Process this if the requested version is newer than the last synchronized version or if we are expired */
            bool needSynchronize = curVersion > Interlocked.Read(ref this._synchronizedValid) || CacheTicker.HasElapsed(_synchronized, _synchronizeWithdrawThreshold);

            if (accessed)
                _ = Interlocked.Exchange(ref _expires, CacheTicker.Current);


            /* Dont need to check expires previous since we are fresh and have nothing expired. */
            if (!needSynchronize)
                return behavior > CacheBehavior.Fresh ? CacheBehavior.Valid : CacheBehavior.Fresh;

            do
            {
                Task task;
                /* HERE IS WHERE THREADS CADDLE UP WHEN CACHE IS COLD */
                lock (this._syncLock)
                {
                    /* need to check needSynchronize again, state may have changed since last check */
                    if (this._synchronizingTask.IsCompleted)
                    {
                        if (curVersion > Interlocked.Read(ref _synchronizedValid) || CacheTicker.HasElapsed(_synchronized, _synchronizeWithdrawThreshold))
                            _synchronizingTask = Task.Run(InternalSynchronize);
                        else
                            return behavior > CacheBehavior.Fresh ? CacheBehavior.Valid : CacheBehavior.Fresh;
                    }

                    task = _synchronizingTask;
                }

                /* check validation status if not waiting or if Valid is acceptable */
                if ((!wait || behavior >= CacheBehavior.Valid) && !CacheTicker.HasElapsed(_synchronized, _synchronizeRetryInterval))
                    return CacheBehavior.Valid;

                /* check stale status if not waiting or if Stale is acceptable */
                if ((!wait || behavior >= CacheBehavior.Stale) && !CacheTicker.HasElapsed(_synchronized, _synchronizeStaleInterval))
                    return CacheBehavior.Stale;

                if (!wait || behavior >= CacheBehavior.Expired)
                    return CacheBehavior.Expired;

                /* wait for the task to complete first */
                try
                {
                    // Awaiting here does not hold a thread while the shared run is in progress.
                    await task.ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // only rethrow if the failed synchronization already covered our version
                    if (curVersion <= Interlocked.Read(ref _flushVersion))
                        if (e is AggregateException outerAggException && e.InnerException != null)
                        {
                            if (this._retryOnCancelException && outerAggException.InnerException is OperationCanceledException)
                            {
                                // let it go, the synchronization is evaluated again
                            }
                            else
                            {
                                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                                return CacheBehavior.Expired;
                            }
                        }
                        else
                        if (this._retryOnCancelException && e is OperationCanceledException)
                        {
                            // let it go, the synchronization is evaluated again
                        }

                        else
                            throw;
                }

                needSynchronize = curVersion > Interlocked.Read(ref _synchronizedValid);
            }
            while (needSynchronize);

            return CacheBehavior.Fresh;
        }

        #endregion Asynchronous Methods

        #region TryGetValue and Value

        #region Value Probing

        /// <summary>
        ///     Try to Get the Value without Refreshing.
        /// </summary>
        public bool TryGetValue(CacheBehavior behavior, out TValue value)
        {
            return TryGetValue(ref behavior, out value);
        }

        /// <summary>
        ///     Try to Get the Value without Refreshing.
        /// </summary>
        public bool TryGetValue(ref CacheBehavior behavior, out TValue value)
        {
            // Returns false with a null value, without touching the version, when nothing has been
            // loaded yet.
            if (_objectRef == null)
            {
                value = null;
                return false;
            }

            // Never waits; the behavior returned reports how current the value was, and a run may
            // be started in the background.
            behavior = InternalSynchronize(behavior, false);
            value = _objectRef;
            return true;
        }

        #endregion Value Probing

        #region Operational State

        /// <summary>
        ///     Get the current value, and Refresh if necessary.
        /// </summary>
        public TValue Value(ref CacheBehavior behavior)
        {
            behavior = InternalSynchronize(behavior);
            return _objectRef;
        }

        /// <summary>
        ///     Get the current value with the default behavior, and Refresh if necessary.
        /// </summary>
        public TValue Value()
        {
            var behavior = CacheBehavior.Default;
            return Value(ref behavior);
        }

        public async Task<(TValue value, CacheBehavior behavior)> ValueWithCacheBehaviorAsync(CacheBehavior behavior)
        {
            behavior = await InternalSynchronizeAsync(behavior).ConfigureAwait(false);
            return (_objectRef, behavior);
        }

        /// <summary>
        ///     Get the current value, and refresh it if necessary using the prescribed behavior.
        /// </summary>
        public TValue Value(CacheBehavior behavior)
        {
            InternalSynchronize(behavior);
            return _objectRef;
        }

        /// <summary>
        ///     Get the current value, and refresh it if necessary using the prescribed behavior.
        /// </summary>
        public async Task<TValue> ValueAsync(CacheBehavior behavior)
        {
            await InternalSynchronizeAsync(behavior).ConfigureAwait(false);
            return _objectRef;
        }

        #endregion Operational State

        #endregion TryGetValue and Value

        #region Dispose

        /// <summary>
        /// Only the timer is released; the semaphore is left as is.
        /// </summary>
        private void InternalDispose(bool disposing)
        {
            if (disposing)
            {
                _auto?.Dispose();
            }
        }

        public void Dispose()
        {
            InternalDispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Dispose

        #endregion Methods
    }
}
