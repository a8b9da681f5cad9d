using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace Galdezo.Common
{
    /// <summary>
    /// Runs the current thread under other credentials (new network credentials on Windows)
    /// until disposed. Other systems have no thread impersonation; there it does nothing.
    /// </summary>
    public sealed class Impersonator : IDisposable
    {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private IntPtr token = IntPtr.Zero;
        private bool paused;

        public Impersonator(NetworkCredential credential)
        {
            if (credential != null)
                Logon(credential.Domain, credential.UserName, credential.Password);
        }

        public Impersonator(string username, string password)
        {
            var index = username?.IndexOf('\\') ?? -1;
            Logon(index == -1 ? Environment.MachineName : username.Substring(0, index), username?.Substring(index + 1), password);
        }

        public Impersonator(string domain, string username, string password)
        {
            Logon(domain, username, password);
        }

        private void Logon(string domain, string username, string password)
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(username))
                return;

            if (!LogonUser(username, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            if (!ImpersonateLoggedOnUser(token))
            {
                var error = Marshal.GetLastWin32Error();
                CloseHandle(token);
                token = IntPtr.Zero;
                throw new Win32Exception(error);
            }
        }

        /// <summary>True while the thread runs under the credentials (not paused, nor without a logon).</summary>
        public bool Active => token != IntPtr.Zero && !paused;

        /// <summary>Runs the thread under its own identity again until <see cref="Resume"/>.</summary>
        public void Pause()
        {
            if (!Active)
                return;
            RevertToSelf();
            paused = true;
        }

        /// <summary>Runs the thread under the credentials again after <see cref="Pause"/>.</summary>
        public void Resume()
        {
            if (token == IntPtr.Zero || !paused)
                return;
            if (!ImpersonateLoggedOnUser(token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            paused = false;
        }

        public void Dispose()
        {
            if (token == IntPtr.Zero)
                return;

            RevertToSelf();
            CloseHandle(token);
            token = IntPtr.Zero;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
