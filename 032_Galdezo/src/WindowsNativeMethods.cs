using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

[SupportedOSPlatform("windows")]
internal static class WindowsNativeMethods
{
    /// <summary>
    /// Returns false on failure. Call Marshal.GetLastWin32Error right after, because SetLastError
    /// is set.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, ref nint token);

    /// <summary>
    /// The Unicode entry point is named explicitly, so the string fields of StartupInfo must
    /// marshal as UTF-16.
    /// </summary>
    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CreateProcessWithTokenW(nint hToken,ProcessLogonFlags dwLogonFlags,string lpApplicationName,string lpCommandLine,ProcessCreationFlags dwCreationFlags,nint lpEnvironment,string lpCurrentDirectory,[In] ref StartupInfo lpStartupInfo,out ProcessInformation lpProcessInformation);

    /// <summary>
    /// Passed as dwLogonFlags. The values are Win32 LOGON_WITH_PROFILE and
    /// LOGON_NETCREDENTIALS_ONLY.
    /// </summary>
    [Flags]
    internal enum ProcessLogonFlags
    {
        WithProfile = 1,
        NetCredentialsOnly = 0x2
    }

    /// <summary>
    /// Values match the Win32 process creation flags. Set UnicodeEnvironment when passing a UTF-16
    /// environment block.
    /// </summary>
    [Flags]
    internal enum ProcessCreationFlags
    {
        Suspended = 0x04,
        NewConsole = 0x10,
        NoWindow = 0x08000000,
        NewProcessGroup = 0x200,
        UnicodeEnvironment = 0x400,
        SharedWowVdm = 0x800,
        PreserveCodeAuthzLevel = 0x04000000,
    }

    /// <summary>
    /// Field order and sizes must match STARTUPINFOW exactly. Cb must be set to the marshalled size
    /// before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct StartupInfo
    {
        public int   Cb;
        public string Reserved;
        public string Desktop;
        public string Title;
        public int   X;
        public int   Y;
        public int   XSize;
        public int   YSize;
        public int   XCountChars;
        public int   YCountChars;
        public int   FillAttribute;
        public int   Flags;
        public short ShowWindow;
        public short Reserved2Size;
        public nint  Reserved2;
        public nint  StdInput;
        public nint  StdOutput;
        public nint  StdError;
    }

    /// <summary>
    /// Receives the process and thread handles, which the caller must close.
    /// </summary>
    internal struct ProcessInformation
    {
        public nint Process;
        public nint Thread;
        public int  ProcessId;
        public int  ThreadId;
    }
}
