using System.Collections.Generic;

namespace Galdezo.WebWindow
{
    /// <summary>
    /// Tracks windows registered through Register so CloseAll can close them together. Entries stay
    /// until CloseAll runs, even after a window closes by itself.
    /// </summary>
    public static class WebWindowManager
    {
        private static readonly List<WebWindow> awaitingWindows = new List<WebWindow>();
        public static void Register(this WebWindow window)
        {
            awaitingWindows.Add(window);
        }

        public static void CloseAll()
        {
            foreach (WebWindow awaitingWindow in awaitingWindows)
            {
                // Null entries are skipped, since Register accepts null.
                awaitingWindow?.Close(true);
            }

            awaitingWindows.Clear();
        }
    }
}
