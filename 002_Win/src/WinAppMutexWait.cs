/*
 * Waits for the named global installer mutex to disappear by trying to open it every interval
 * until the timeout.
 */
using Galdezo.Logger;
using System.Threading;

internal static class WinAppMutexWait {
    internal static bool WaitForMutexRelease(TimeSpan timeout) {
        return PollMutexRelease(timeout,TimeSpan.FromSeconds(10));
    }
    internal static bool PollMutexRelease(TimeSpan timeout,TimeSpan interval) {
        DateTime start = DateTime.UtcNow;
        try {
            Mutex? mutex = null;
            while((DateTime.UtcNow)<start+timeout) {
                // The mutex is opened only to test whether it exists and is disposed at once; an
                // exception ends the wait with true, and if the mutex can still be opened when the
                // timeout is reached the method returns false.
                using(mutex=Mutex.OpenExisting(@"Global\GALDEZO_INTERNAL_WINDOWS_INSTALLER")) {
                }
                Thread.Sleep(interval);
            }
            return false;
        } catch {
            return true;
        }
    }
}
