namespace Galdezo.ShellAPI.Win.Interop;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Switches modes of the console the process writes to.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ConsoleMode
{
    private const uint EnableVirtualTerminalProcessing = 0x0004;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(uint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(IntPtr handle, out uint mode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(IntPtr handle, uint mode);

    /// <summary>
    /// "VT100" lets the console read escape sequences (colours, cursor moves) in the output.
    /// </summary>
    public static bool Enable(string mode)
    {
        if (!string.Equals(mode, "VT100", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        IntPtr output = GetStdHandle(NativeMethods.StdOutputHandle);
        return GetConsoleMode(output, out uint current) && SetConsoleMode(output, current | EnableVirtualTerminalProcessing);
    }
}
