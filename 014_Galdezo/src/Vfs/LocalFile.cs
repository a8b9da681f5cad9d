/*
 * Exposes a single local file through the VFS file API by wrapping a FileInfo. A copy between two
 * local files uses FileInfo.CopyTo with overwrite. A copy to any other VfsFile deletes the target
 * and streams this file's Read into the target's Write. On Windows, read-only flags are cleared
 * before a file is overwritten or deleted.
 */
using System;
using System.IO;
using System.Net;

namespace Galdezo.Vfs
{
    public class LocalFile : VfsFile
    {
        private readonly FileInfo file;
        public override string Name => file.Name;
        public override string FullName => file.FullName;
        public override bool Exists => file.Exists;
        public override VfsDirectory Parent => new LocalDirectory(file.Directory);
        public override bool Native => true;
        /// <summary>
        /// Reported in UTC, not local time.
        /// </summary>
        public override DateTime LastModified => file.LastWriteTimeUtc;
        /// <summary>
        /// FileInfo.Length throws if the file does not exist.
        /// </summary>
        public override long Size => file.Length;
        public override System.Uri Path => VfsEntry.ParseUri(file.FullName, false);

        internal LocalFile(FileInfo input, NetworkCredential credentials = null) : base(credentials)
        {
            file = input;
        }
        internal LocalFile(string input, NetworkCredential credentials = null) : this(new FileInfo(input), credentials)
        {
        }

        public override void MoveTo(VfsEntry target, bool overwrite)
        {
            if (!(target is LocalFile))
                throw new System.NotSupportedException();

            if(target.Exists)
            {
                if (overwrite)
                    target.Delete();
                else throw new IOException();
            }

            file.MoveTo(target.FullName);
        }
        public override void CopyTo(VfsEntry target, CopyPolicy policy)
        {
            // When InternalCompare returns true for this target and policy, no copy is made.
            if (target is VfsFile && InternalCompare((VfsFile)target, policy)) return;

            if (target is LocalFile)
            {
                var targetio = (target as LocalFile).file;
                // On Windows, overwriting a read-only destination fails, so its flag is cleared
                // first.
                if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT && target.Exists && targetio.IsReadOnly)
                    targetio.IsReadOnly = false;

                file.CopyTo(target.FullName, true);
            }
            else
            {
                if(target is VfsFile)
                {
                    if(target.Exists)
                        target.Delete();

                    // The source stream is disposed once the target's Write returns.
                    using (var io = Read())
                        (target as VfsFile).Write(io);
                }
                else throw new System.NotSupportedException();
            }
        }
        public override void Delete()
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                file.IsReadOnly = false;
            file.Delete();
        }

        public override Stream Read()
        {
            return file.OpenRead();
        }
        public override void Write(Stream input)
        {
            // OpenWrite cannot open a read-only file, so its attributes are reset to Normal.
            if (file.Exists && file.Attributes.HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(file.FullName, FileAttributes.Normal);

            using (var io = file.OpenWrite())
            {
                input.CopyTo(io);
                io.Flush();
                // OpenWrite does not truncate the file. If the old file was 100 bytes and 40 are
                // written, the position is 40 and SetLength trims the 60 leftover bytes.
                io.SetLength(io.Position);
            }
        }

        public override void Refresh()
        {
            file.Refresh();
        }
    }
}
