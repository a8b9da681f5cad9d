using System.Threading;
using Galdezo.Cache;
using Xunit;

namespace Galdezo.Tests.Cache
{
    public class CacheSynchronizerTests
    {
        [Fact]
        public void BehaviorDecidesBetweenCachedValueAndWaitingForSynchronize()
        {
            int runs = 0;
            // Refresh after 300 ms, stale until 900 ms, expires after an hour.
            var sync = new CacheSynchronizer<string>(null, (context, value) =>
            {
                int run = Interlocked.Increment(ref runs);
                if (run > 1) Thread.Sleep(400); // later runs are slow, so a caller that does not wait sees the old value
                return "v" + run;
            }, 300, 3600, 600);

            Assert.Equal("v1", sync.Value(CacheBehavior.Valid));   // cold: waits for the first run
            Assert.Equal("v1", sync.Value(CacheBehavior.Valid));   // inside the refresh interval: no run
            Assert.Equal(1, runs);

            Thread.Sleep(450);                                     // past refresh, inside the stale time
            var behavior = CacheBehavior.Stale;
            Assert.Equal("v1", sync.Value(ref behavior));          // served stale while the run goes on
            Assert.Equal(CacheBehavior.Stale, behavior);
            Assert.Equal("v2", sync.Value(CacheBehavior.Valid));   // Valid waits for that run

            Assert.Equal("v3", sync.Value(CacheBehavior.Fresh));   // Fresh always synchronizes

            Thread.Sleep(1000);                                    // past the stale time
            behavior = CacheBehavior.Expired;
            Assert.Equal("v3", sync.Value(ref behavior));          // Expired takes what is held
            Assert.Equal(CacheBehavior.Expired, behavior);
            Assert.Equal("v4", sync.Value(CacheBehavior.Stale));   // Stale no longer accepts it and waits
        }
    }
}
