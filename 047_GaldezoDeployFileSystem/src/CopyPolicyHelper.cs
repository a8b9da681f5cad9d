using System;
using System.IO;
using System.IO.Compression;

using Galdezo.Deploy.FileSystem;
using Galdezo.Vfs;

namespace Galdezo.Deploy.Storage
{
    /// <summary>
    /// Applies a <see cref="CopyPolicy"/> to plain files and archive entries, as <see cref="VfsFile.CopyTo"/> does:
    /// Check is true when the target is to be left as it is.
    /// </summary>
    public static class CopyPolicyHelper
    {
        public static bool Check(FileInfo source, FileInfo target, CopyPolicy policy, CopyPolicyFlags flags = CopyPolicyFlags.None)
        {
            return Check(source.Length, flags.HasFlag(CopyPolicyFlags.NoModifiedAt) ? (DateTime?)null : source.LastWriteTimeUtc, target, policy);
        }

        public static bool Check(ZipArchiveEntry source, FileInfo target, CopyPolicy policy)
        {
            return Check(source.Length, source.LastWriteTime.UtcDateTime, target, policy);
        }

        private static bool Check(long size, DateTime? modified, FileInfo target, CopyPolicy policy)
        {
            target.Refresh();
            switch (policy)
            {
                case CopyPolicy.Newer: return target.Exists && (modified == null || target.LastWriteTimeUtc >= modified.Value);
                case CopyPolicy.Different: return target.Exists && target.Length == size && (modified == null || target.LastWriteTimeUtc == modified.Value);
                case CopyPolicy.Exists: return !target.Exists;
                case CopyPolicy.DoesNotExist: return target.Exists;
                default: return false;
            }
        }
    }
}
