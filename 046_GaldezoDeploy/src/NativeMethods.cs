using System;
using System.Runtime.InteropServices;

namespace Galdezo.Deploy
{
    /// <summary>
    /// Windows calls of the shell and session helpers.
    /// </summary>
    internal static class NativeMethods
    {
        private const uint TOKEN_QUERY = 0x0008;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

        [DllImport("user32.dll")]
        internal static extern int GetMenuItemCount(IntPtr hMenu);

        /// <summary>The command id of the menu item at the position, -1 for a sub menu or none.</summary>
        [DllImport("user32.dll", EntryPoint = "GetMenuItemID")]
        internal static extern int GetSubMenu(IntPtr hMenu, int nPos);

        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)]
        private static extern bool QueryUserToken(uint sessionId, out IntPtr token);

        /// <summary>The user token of the session, or IntPtr.Zero.</summary>
        internal static IntPtr WTSQueryUserToken(uint sessionId)
        {
            return QueryUserToken(sessionId, out var token) ? token : IntPtr.Zero;
        }

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcessHandle(uint access, bool inherit, int processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>The token of the first running process with the file name, or IntPtr.Zero.</summary>
        internal static IntPtr OpenProcess(string fileName, bool inherit, uint access)
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(fileName)))
            {
                using (process)
                {
                    var handle = OpenProcessHandle(access, inherit, process.Id);
                    if (handle == IntPtr.Zero)
                        continue;

                    try
                    {
                        if (OpenProcessToken(handle, TOKEN_QUERY, out var token))
                            return token;
                    }
                    finally
                    {
                        CloseHandle(handle);
                    }
                }
            }

            return IntPtr.Zero;
        }

        [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationToken")]
        private static extern int QueryInformationToken(IntPtr token, int informationClass, byte[] information, int length, out uint returnLength);

        internal static bool NtQueryInformationToken(IntPtr token, int informationClass, byte[] information, int length, out uint returnLength)
        {
            return QueryInformationToken(token, informationClass, information, length, out returnLength) == 0;
        }
    }
}
