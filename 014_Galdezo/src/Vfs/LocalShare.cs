/*
 * Represents a Windows network share. When a credential is given, it holds an Impersonator for the
 * share's lifetime and disposes it together with the share.
 */
using Galdezo.Common;
using System.Net;

namespace Galdezo.Vfs
{
    public class LocalShare : VfsShare
    {
        private readonly Impersonator impersonator;
        internal LocalShare(string path, NetworkCredential credential) : base(VfsEntry.ParseUri(path, true), new LocalDirectory(path, credential))
        {
            impersonator = credential == null ? null : new Impersonator(credential);
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                // Skipped once the share is already disposed, so the impersonator is disposed at
                // most once.
                if(!disposed)
                    impersonator?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
