/*
 * Exposes a directory on the local file system, or a UNC path, through the VFS directory API by
 * wrapping a DirectoryInfo. Every search result is wrapped in a new LocalDirectory or LocalFile
 * that carries this directory's credential. The Get methods return lazy sequences unless FetchAll
 * is set, in which case the file system is read before they return. MoveTo accepts only local
 * directory targets, and Delete clears read-only file flags on Windows before removing the whole
 * tree.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Galdezo.Vfs
{
    public class LocalDirectory : VfsDirectory
    {
        private readonly DirectoryInfo directory;
        public override string Name => directory.Name;
        public override string FullName => directory.FullName;
        public override bool Exists => directory.Exists;
        /// <summary>
        /// A new wrapper is built on each access, so two reads of Parent give distinct objects.
        /// </summary>
        public override VfsDirectory Parent => new LocalDirectory(directory.Parent, Credential);
        public override bool Native => true;
        public override System.Uri Path => VfsEntry.ParseUri(directory.FullName, false);

        protected internal LocalDirectory(DirectoryInfo info, NetworkCredential credentials = null) : base(credentials)
        {
            directory = info;
        }

        protected internal LocalDirectory(string path, NetworkCredential credentials = null) : this(new DirectoryInfo(path), credentials)
        {
        }

        public override void Create()
        {
            // DirectoryInfo.Create also creates any missing parent directories.
            if (!directory.Exists)
                directory.Create();
        }

        private IEnumerable<VfsFile> EnumerateFiles(string search, VfsSearchFlags flags)
        {
            // With Recursive, the search pattern is applied in every subdirectory of the tree, not
            // just at the top level.
            foreach (var file in directory.EnumerateFiles(search, flags.HasFlag(VfsSearchFlags.Recursive) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                yield return new LocalFile(file, Credential);
        }
        public override IEnumerable<VfsFile> GetFiles(string search, VfsSearchFlags flags)
        {
            // ToList walks the file system now, so IO errors surface here and later changes are
            // not seen. A lazy sequence touches nothing until it is enumerated and rescans each
            // time it is enumerated.
            if(flags.HasFlag(VfsSearchFlags.FetchAll))
                return EnumerateFiles(search, flags).ToList();
            return EnumerateFiles(search, flags);
        }
        private IEnumerable<VfsDirectory> EnumerateDirectories(string search, VfsSearchFlags flags)
        {
            foreach (var file in directory.EnumerateDirectories(search, flags.HasFlag(VfsSearchFlags.Recursive) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                yield return new LocalDirectory(file, Credential);
        }
        public override IEnumerable<VfsDirectory> GetDirectories(string search, VfsSearchFlags flags)
        {
            if (flags.HasFlag(VfsSearchFlags.FetchAll))
                return EnumerateDirectories(search, flags).ToList();
            return EnumerateDirectories(search, flags);
        }

        private IEnumerable<VfsEntry> EnumerateEntries(string search, VfsSearchFlags flags)
        {
            // A file system entry here is either a DirectoryInfo or a FileInfo, and each is
            // wrapped as the matching VFS type.
            foreach (var file in directory.EnumerateFileSystemInfos(search, flags.HasFlag(VfsSearchFlags.Recursive) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                if (file is DirectoryInfo)
                    yield return new LocalDirectory((DirectoryInfo)file, Credential);
                else if (file is FileInfo)
                    yield return new LocalFile((FileInfo)file, Credential);
            }
        }
        public override IEnumerable<VfsEntry> GetEntries(string search, VfsSearchFlags flags)
        {
            if (flags.HasFlag(VfsSearchFlags.FetchAll))
                return EnumerateEntries(search, flags).ToList();
            return EnumerateEntries(search, flags);
        }

        public override void MoveTo(VfsEntry target, bool overwrite)
        {
            // Other entry kinds cannot be moved to, and neither can a LocalFile.
            if(!(target is LocalDirectory))
                throw new System.NotSupportedException();

            // DirectoryInfo.MoveTo fails when the destination exists. With overwrite the existing
            // target is deleted first, and without it the move is refused with an IOException.
            if(target.Exists)
            {
                if (overwrite)
                    target.Delete();
                else throw new IOException();
            }

            directory.MoveTo(target.FullName);
        }
        /// <summary>
        /// Maps an entry from another directory to the entry with the same name inside this one.
        /// VfsDirectory.CopyTo uses it to find each destination, and the trailing '/' marks the
        /// name as a directory.
        /// </summary>
        public override VfsEntry Open(VfsEntry entry)
        {
            if (entry is VfsDirectory)
                return new LocalDirectory(Combine(entry.Name + '/'), Credential);
            else if(entry is VfsFile)
                return new LocalFile(Combine(entry.Name), Credential);
            else throw new System.NotSupportedException();
        }
        public override void Delete()
        {
            if (!directory.Exists) return;

            // On Windows a recursive delete fails on read-only files, so the flag is cleared on
            // every file in the tree first. Only files are changed, not directories.
            if(System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
            {
                var files = directory.GetFiles("*", SearchOption.AllDirectories);
                foreach(var file in files)
                    if (file != null) file.IsReadOnly = false;
            }

            directory.Delete(true);
        }
        /// <summary>
        /// DirectoryInfo caches its state, so Exists and the other properties may be stale until
        /// this is called.
        /// </summary>
        public override void Refresh()
        {
            directory.Refresh();
        }
    }
}
