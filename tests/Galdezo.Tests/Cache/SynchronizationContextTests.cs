using System;
using System.Threading;
using Galdezo.Cache;
using Xunit;

namespace Galdezo.Tests.Cache
{
    public class SynchronizationContextTests
    {
        /// <summary>A single-threaded context, as a UI thread has: what is posted runs only when the thread is free.</summary>
        private sealed class BlockedThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        private static string OnBlockedThread(Func<string> call)
        {
            string result = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
                result = call();
            }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(10)), "the blocking call waits on work posted to its own thread");
            return result;
        }

        [Fact]
        public void BlockingCallsOnASingleThreadedContextReturn()
        {
            var provider = new CacheProvider<string, string>((key, value) => key + "!");
            Assert.Equal("a!", OnBlockedThread(() => provider.GetOrAdd("a", CacheBehavior.Fresh)));

            var sync = new CacheSynchronizer<string>(null, (context, value) => "v", 300, 3600, 600);
            Assert.Equal("v", OnBlockedThread(() => sync.Value(CacheBehavior.Fresh)));
        }
    }
}
