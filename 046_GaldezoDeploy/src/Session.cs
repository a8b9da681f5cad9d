using System;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace Galdezo.Deploy
{
    /// <summary>Simple helper class which allows to access session specific properties of the operating system.</summary>
    public static class Session
    {
        /// <summary>Gets the session identifier of the current session.</summary>
        /// <returns>The session ID or null in case there is no active session.</returns>
        public static SecurityIdentifier GetSessionID()
        {
            // Query the user token of the active console session
            IntPtr handle = NativeMethods.WTSQueryUserToken(NativeMethods.WTSGetActiveConsoleSessionId());

            // In case the terminal service is not active yet, attempt to read from explorer.exe
            if (handle == IntPtr.Zero)
                handle = NativeMethods.OpenProcess("explorer.exe", true, 0x02000000u);

            // Output variables for NtQueryInformationToken
            byte[] buffer = new byte[100];
            uint size;

            // Read user token from the source
            if (NativeMethods.NtQueryInformationToken(handle, 4, buffer, buffer.Length, out size))
            {
                // Check size
                if (size > 0)
                    return new SecurityIdentifier(buffer, 0);
            }

            // Nothing found...
            return null;
        }
    }
}
