using System;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Cache;
using Xunit;

namespace Galdezo.Tests.Cache
{
    public class CacheListTests
    {
        [Fact]
        public async Task ReadsDoNotWaitForARunningRefreshBeforeTheStaleTime()
        {
            int runs = 0;
            var gate = new ManualResetEventSlim();
            // Refresh after 100 ms, stale only after 30 s more.
            var list = new CacheList<string>(context =>
            {
                if (Interlocked.Increment(ref runs) > 1) gate.Wait(); // later refreshes hang until released
                context.Add("v" + runs);
            }, 100, 3600, 30000);

            Assert.Equal(1, list.Count);                           // cold: waits for the first run
            Thread.Sleep(200);                                     // past refresh, inside the stale time
            Assert.Equal(1, list.Count);                           // starts the refresh, does not wait
            try
            {
                // A second reader while that refresh is still running keeps the live values too.
                await Task.Run(() => list.Count).WaitAsync(TimeSpan.FromSeconds(5));
            }
            finally
            {
                gate.Set();
            }
        }
    }
}
