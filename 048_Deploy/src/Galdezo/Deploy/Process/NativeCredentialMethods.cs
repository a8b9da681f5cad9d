using System;
using System.Runtime.InteropServices;

namespace Galdezo.Deploy.Process
{
    /// <summary>
    /// Window calls the browser launcher uses to bring a browser window to the front (Windows).
    /// </summary>
    internal static class NativeCredentialMethods
    {
        internal const int SW_SHOW = 5;
        internal const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        internal static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
