namespace Galdezo.ShellAPI.Win.Interop;

using System.Runtime.InteropServices;

/// <summary>
/// Provides access to the native methods that interact with the Windows operating system.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class NativeMethods
{
    /// <summary>
    /// Equals -11 as an unsigned 32-bit value, the standard output identifier that GetStdHandle
    /// expects.
    /// </summary>
    internal const uint StdOutputHandle = 0xFFFFFFF5;

    /// <summary>
    /// Passing -1 attaches to the parent's console; it returns false if a console is already
    /// attached.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern bool AttachConsole(int input);

    /// <summary>
    /// Returns false if the process already has a console.
    /// </summary>
    [DllImport("kernel32")]
    public static extern bool AllocConsole();
}
