/*
 * Abstract virtual directory: subclasses supply creation, listing and opening of child entries,
 * and this class builds listing overloads that pass "*", recursive copy and filtered delete on top
 * of them. The static Open parses the path as a directory, takes credentials from the URI when
 * none are given, and chooses the local or HTTP implementation by scheme.
 */
using System;
using System.Net;

namespace Galdezo.VFS
{
	public abstract class VDirectory : VEntry
	{
		public abstract void Create();
		public abstract System.Collections.Generic.ICollection<VFile> GetFiles(string search);
		public abstract System.Collections.Generic.ICollection<VDirectory> GetDirectories(string search);
		public abstract System.Collections.Generic.ICollection<VEntry> GetEntries(string search);

		/// <summary>
		/// Returns this directory's counterpart for an entry; CopyTo uses it to pair each source
		/// entry with its destination.
		/// </summary>
		public abstract VEntry Open(VEntry entry);

        internal VDirectory(NetworkCredential credentials) : base(credentials) { }

        public System.Collections.Generic.ICollection<VFile> GetFiles()
        {
            return GetFiles("*");
        }

        public System.Collections.Generic.ICollection<VDirectory> GetDirectories()
        {
            return GetDirectories("*");
        }

        public System.Collections.Generic.ICollection<VEntry> GetEntries()
        {
            return GetEntries("*");
        }

        public override void CopyTo(VEntry target, CopyPolicy policy)
        {
            CopyTo(target, "*", policy);
        }

        /// <summary>
        /// Throws DirectoryNotFoundException when the source is missing and NotSupportedException
        /// when the target is not a directory. Every policy except Exists creates a missing target
        /// first. The filter applies only at this level, because a subdirectory entry copies
        /// through the two-argument override, which passes "*".
        /// </summary>
        public void CopyTo(VEntry target, string filter, CopyPolicy policy)
        {
            if (!this.Exists)
                throw new System.IO.DirectoryNotFoundException();
            if (!(target is VDirectory))
                throw new NotSupportedException();

            switch (policy)
            {
                case CopyPolicy.Exists:
                    break;
                default:
                    if (!target.Exists)
                        (target as VDirectory).Create();
                    break;
            }

            // Copy all matching entries
            foreach (VEntry entry in this.GetEntries(filter))
                entry.CopyTo((target as VDirectory).Open(entry), policy);
        }

        /// <summary>
        /// File URIs give a local directory, http and https give an HTTP directory, and any other
        /// scheme throws NotSupportedException.
        /// </summary>
        public static VDirectory Open(string path, System.Net.NetworkCredential credentials = null)
        {
            Uri uri = PreprocessUri(path, true);

            if (credentials == null)
                credentials = GetCredentials(uri);

            if (uri.Scheme == Uri.UriSchemeFile)
                return new VLocalDirectory(uri.LocalPath, credentials);
            else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                return new VHttpDirectory(uri, credentials);

            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes only the matching children, not this directory, and does nothing if the
        /// directory is missing.
        /// </summary>
        public void Delete(string filter)
        {
            if (!this.Exists)
                return;

            foreach (VEntry entry in this.GetEntries(filter))
                entry.Delete();
        }
    }
}
