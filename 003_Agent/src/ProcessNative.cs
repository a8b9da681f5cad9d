/*
 * Declares the Win32 entry points, flags and sequential-layout structs needed to start a process
 * under another user's access token through CreateProcessAsUser in advapi32. Callers fill a
 * StartupInfo and pass a token and an optional environment block. In return they get a
 * ProcessInformation holding the new process and thread handles and their ids.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

[SupportedOSPlatform("windows")]
internal static class ProcessNative
{
    #region Win32; Advapi32
    /// <summary>
    /// This overload takes explicit security attributes. SetLastError lets callers read the Win32
    /// error code through Marshal.GetLastWin32Error after a false return.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    internal static extern bool CreateProcessAsUser(nint hToken, string lpApplicationName, StringBuilder lpCommandLine, ref SecurityAttributes lpProcessAttributes,
        ref SecurityAttributes lpThreadAttributes, bool bInheritHandles, ProcessCreationFlags dwCreationFlags, IntPtr lpEnvironment,
        string lpCurrentDirectory, ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);

    /// <summary>
    /// This overload takes raw pointers, so IntPtr.Zero can be passed for default process and
    /// thread security.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    internal static extern bool CreateProcessAsUser(nint hToken, string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes,
        IntPtr lpThreadAttributes, bool bInheritHandles, ProcessCreationFlags dwCreationFlags, IntPtr lpEnvironment,
        string lpCurrentDirectory, ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);

    /// <summary>
    /// These values combine with OR; UnicodeEnvironment must be set when lpEnvironment holds a
    /// wide-character block.
    /// </summary>
    [Flags]
    internal enum ProcessCreationFlags
    {
        BreakawayFromJob = 0x01000000,
        DefaultErrorMode = 0x04000000,
        NewConsole = 0x00000010,
        NewProcessGroup = 0x00000200,
        NoWindow = 0x08000000,
        InheritExistingEnvironment = 0x00040000,
        ProtectedProcess = 0x02000000,
        SeparateWowVdm = 0x00000800,
        SharedWowVdm = 0x00001000,
        Suspended = 0x00000004,
        UnicodeEnvironment = 0x00000400,
        DebugProcess = 0x00000002,
        DebugOnlyThisProcess = 0x00000001,
        Detached = 0x00000008,
        ExtendedStartupFlag = 0x00080000,
        ForceDos = 0x00010000,
    }

    //Win32 Structs

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct SecurityAttributes
    {
        /// <summary>
        /// Must hold the marshalled size of this struct before the call.
        /// </summary>
        public int Length;
        public nint SecurityDescriptor;
        public int InheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct ProcessInformation
    {
        /// <summary>
        /// Both handles belong to the caller once the call succeeds and stay open until they are
        /// closed.
        /// </summary>
        public nint Process;
        public nint Thread;
        public int ProcessId;
        public int ThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct StartupInfo
    {
        /// <summary>
        /// Must be set to the marshalled size of this struct before the call.
        /// </summary>
        public int Cb;
        public IntPtr Reserved;
        public IntPtr Desktop;
        public IntPtr Title;
        public int X;
        public int Y;
        public int XSize;
        public int YSize;
        public int XCountChars;
        public int YCountChars;
        public int FillAttribute;
        public int Flags;
        public short ShowWindow;
        public short ReservedSize;
        public IntPtr Reserved2;
        public IntPtr StdInput;
        public IntPtr StdOutput;
        public IntPtr StdError;
    }

    #endregion
}
