using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Galdezo.Deploy.FileSystem
{
    /// <summary>
    /// Network drive mappings (Windows networking, mpr.dll). Each call returns the Windows error code, 0 on success.
    /// </summary>
    public static class Slvwnet
    {
        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_UPDATE_PROFILE = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        public static int AddConnection(string drive, string path, string username, string password, bool persistent)
        {
            var resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpLocalName = drive, lpRemoteName = path };
            return WNetAddConnection2(ref resource, password, username, persistent ? CONNECT_UPDATE_PROFILE : 0);
        }

        /// <summary>
        /// Removes the mapping of the drive, or of every network drive for "*".
        /// </summary>
        public static int RemoveConnection(string drive, bool force)
        {
            if (drive != "*")
                return WNetCancelConnection2(drive, CONNECT_UPDATE_PROFILE, force);

            foreach (var info in DriveInfo.GetDrives())
            {
                if (info.DriveType != DriveType.Network)
                    continue;

                int error = WNetCancelConnection2(info.Name.TrimEnd('\\'), CONNECT_UPDATE_PROFILE, force);
                if (error != 0)
                    return error;
            }

            return 0;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2W")]
        private static extern int WNetAddConnection2(ref NETRESOURCE resource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetCancelConnection2W")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
