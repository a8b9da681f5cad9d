// Stand-in: the message loop of web windows where Photino's native library can't be loaded (it needs a
// newer C library than this machine's). Windows then have no native view: nothing is shown, no page loads,
// but Invoke, WaitForExit and Close work, so the programs around them run. Compiled into Galdezo.WebWindow.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Galdezo.WebWindow
{
    public partial class WebWindow
    {
        private static readonly BlockingCollection<Action> headlessQueue = new BlockingCollection<Action>();

        /// <summary>
        /// Runs queued work on this thread until stop returns true.
        /// </summary>
        private static void HeadlessRun(Func<bool> stop)
        {
            while (!stop())
            {
                headlessQueue.Take()();
            }
        }

        /// <summary>
        /// Runs the action on the loop's thread and waits for it.
        /// </summary>
        private static void HeadlessInvoke(Action action)
        {
            using ManualResetEventSlim done = new ManualResetEventSlim(false);
            headlessQueue.Add(() =>
            {
                try { action(); }
                finally { done.Set(); }
            });
            done.Wait();
        }

        /// <summary>
        /// Lets the loop look at its stop condition again.
        /// </summary>
        private static void HeadlessWake()
        {
            headlessQueue.Add(() => { });
        }
    }
}
