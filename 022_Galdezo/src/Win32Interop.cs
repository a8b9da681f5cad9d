using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Windows calls of the user host (user32).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Win32Interop
{
    [Flags]
    internal enum NativeFlags : uint
    {
        UpdateIniFile = 0x1,
        SendChange = 0x2
    }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SystemParametersInfo(uint uiAction, uint uiParam, int pvParam, NativeFlags fWinIni);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll")]
    internal static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
}

/// <summary>
/// Windows thread and token calls of the user host (kernel32, advapi32, user32).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowThreads
{
    private const uint TOKEN_DUPLICATE = 0x0002;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint TOKEN_ADJUST_DEFAULT = 0x0080;
    private const uint TOKEN_ADJUST_SESSIONID = 0x0100;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenSessionId = 12;
    private const int UOI_FLAGS = 1;
    private const int WSF_VISIBLE = 1;

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ImpersonateLoggedOnUser(IntPtr token);

    [DllImport("user32.dll")]
    private static extern IntPtr GetProcessWindowStation();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetUserObjectInformation(IntPtr handle, int index, out UserObjectFlags info, int length, out int needed);

    [StructLayout(LayoutKind.Sequential)]
    private struct UserObjectFlags
    {
        public bool Inherit;
        public bool Reserved;
        public uint Flags;
    }

    /// <summary>
    /// Lets the calling thread act with a copy of the process token, moved to the given session
    /// (uint.MaxValue keeps the process's session).
    /// </summary>
    internal static bool DuplicateProcessToken(uint sessionId)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID, out IntPtr token))
        {
            return false;
        }
        try
        {
            if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out IntPtr copy))
            {
                return false;
            }
            try
            {
                if (sessionId != uint.MaxValue && !SetTokenInformation(copy, TokenSessionId, ref sessionId, sizeof(uint)))
                {
                    return false;
                }
                return ImpersonateLoggedOnUser(copy);
            }
            finally
            {
                CloseHandle(copy);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Whether the process's window station is visible to a user.
    /// </summary>
    internal static bool IsInteractive()
    {
        return GetUserObjectInformation(GetProcessWindowStation(), UOI_FLAGS, out UserObjectFlags flags, Marshal.SizeOf<UserObjectFlags>(), out _)
            && (flags.Flags & WSF_VISIBLE) != 0;
    }
}
