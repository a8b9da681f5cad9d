using System;
using System.Collections.Generic;
using System.Net;

namespace Galdezo.Vfs
{
    /// <summary>
    /// A network share: a directory reached under the share's own path, which keeps whatever
    /// access it opened until it is disposed.
    /// </summary>
    public abstract class VfsShare : VfsDirectory
    {
        private readonly Uri path;
        private readonly VfsDirectory directory;

        public override string Name => directory.Name;
        public override string FullName => directory.FullName;
        public override bool Exists => directory.Exists;
        public override VfsDirectory Parent => directory.Parent;
        public override bool Native => directory.Native;
        public override Uri Path => path;

        protected VfsShare(Uri path, VfsDirectory directory) : base(directory.Credential)
        {
            this.path = path;
            this.directory = directory;
        }

        public override void Create() => directory.Create();
        public override IEnumerable<VfsFile> GetFiles(string search, VfsSearchFlags flags) => directory.GetFiles(search, flags);
        public override IEnumerable<VfsDirectory> GetDirectories(string search, VfsSearchFlags flags) => directory.GetDirectories(search, flags);
        public override IEnumerable<VfsEntry> GetEntries(string search, VfsSearchFlags flags) => directory.GetEntries(search, flags);
        public override VfsEntry Open(VfsEntry entry) => directory.Open(entry);
        public override void MoveTo(VfsEntry target, bool overwrite) => directory.MoveTo(target, overwrite);
        public override void Delete() => directory.Delete();
        public override void Refresh() => directory.Refresh();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
                directory.Dispose();
            base.Dispose(disposing);
        }
    }
}
