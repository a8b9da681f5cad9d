/*
 * Turns a wait on a WaitHandle into a task so that no thread blocks while waiting. Every overload
 * feeds the TimeSpan and token version, which answers at once when the handle is already signaled,
 * the timeout is zero or the token is already canceled. Otherwise a thread-pool wait completes a
 * shared TaskCompletionSource with true on signal or false on timeout, while a token registration
 * cancels it; both are disposed once the task ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Common
{
    public static class WaitHandleExtensions
    {
        public static Task<bool> WaitOneAsync(this WaitHandle handle)
        {
            return handle.WaitOneAsync(Timeout.InfiniteTimeSpan);
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken cancellationToken)
        {
            return handle.WaitOneAsync(Timeout.InfiniteTimeSpan, cancellationToken);
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, int timeout)
        {
            // Milliseconds are converted directly, so -1 becomes Timeout.InfiniteTimeSpan.
            return handle.WaitOneAsync(TimeSpan.FromMilliseconds(timeout));
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, int timeout, CancellationToken cancellationToken)
        {
            return handle.WaitOneAsync(TimeSpan.FromMilliseconds(timeout), cancellationToken);
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout)
        {
            return handle.WaitOneAsync(timeout, CancellationToken.None);
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // A zero timeout tests without blocking; for auto-reset events or semaphores a success
            // here counts as the wait itself.
            if (handle.WaitOne(0))
            {
                // would not emit (!) non-inline delay
                return Task.FromResult(true);
            }

            if (timeout == TimeSpan.Zero)
            {
                // same as above
                return Task.FromResult(false);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<bool>(cancellationToken);
            }

            return WaitOneAsync_ContinueWithAwait(handle, timeout, cancellationToken);
        }

        // Secondary function, since we can’t be both async and inline
        private static async Task<bool> WaitOneAsync_ContinueWithAwait(WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Signal, timeout and cancellation all race on this source, and only the first TrySet
            // call takes effect.
            var tcs = new TaskCompletionSource<bool>();
            using (new RegisteredWaitHandleDisposer(handle, timeout, tcs))
            using (cancellationToken.Register(obj => ((TaskCompletionSource<bool>)obj).TrySetCanceled(), tcs))
            {
                return await tcs.Task.ConfigureAwait(false);
            }
        }

        private sealed class RegisteredWaitHandleDisposer : IDisposable
        {
            private readonly RegisteredWaitHandle m_registeredWaitHandle;

            internal RegisteredWaitHandleDisposer(WaitHandle handle, TimeSpan timeout, TaskCompletionSource<bool> tcs)
            {
                // Because executeOnlyOnce is set, the callback runs at most once, and timedOut
                // true is turned into a false result.
                m_registeredWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                    handle,
                    (obj, timedOut) => ((TaskCompletionSource<bool>)obj).TrySetResult(!timedOut),
                    tcs,
                    timeout,
                    executeOnlyOnce: true);
            }

            void IDisposable.Dispose()
            {
                m_registeredWaitHandle.Unregister(null);
            }
        }
    }
}
