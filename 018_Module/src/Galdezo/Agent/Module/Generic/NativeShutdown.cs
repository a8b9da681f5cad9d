using System;
using System.Runtime.InteropServices;

namespace Galdezo.Agent.Module.Generic;

/// <summary>
/// The Windows calls the reboot action makes: enabling the shutdown privilege and starting a restart.
/// </summary>
internal static class NativeShutdown
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TokenPrivileges
    {
        public int PrivilegeCount;
        public long Privileges;
        public int Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
    internal static extern bool LookupPrivilegeValue(string? systemName, string name, ref long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InitiateSystemShutdownExW")]
    internal static extern bool InitiateShutdown(string? machineName, string? message, uint timeout, bool forceAppsClosed, bool rebootAfterShutdown, uint reason);
}
