using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Both calls return 0 on success and -1 on failure.
/// </summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("osx")]
internal static class UnixFileNative
{
    [DllImport("libc", EntryPoint = "chmod")]
    internal static extern int Chmod(string path, int mode);

    [DllImport("libc", EntryPoint = "chown")]
    internal static extern int Chown(string path, uint owner, uint group);

    /// <summary>
    /// Bit values equal octal modes. For example, OwnerRead|OwnerWrite|GroupRead|OtherRead is
    /// 0x1A4, which is 0644.
    /// </summary>
    [Flags]
    public enum UnixFilePermissions
    {
        OwnerRead = 0x100,
        OwnerWrite = 0x80,
        OwnerExecute = 0x40,
        GroupRead = 0x20,
        GroupWrite = 0x10,
        GroupExecute = 0x08,
        OtherRead = 0x04,
        OtherWrite = 0x02,
        OtherExecute = 0x01,
    }
}
