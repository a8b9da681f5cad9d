using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Galdezo.Vfs
{
    public abstract class VfsDirectory : VfsEntry
    {
        #region Abstract Members
        public abstract void Create();      //Creates the directory and its parents in the file system.

        public abstract IEnumerable<VfsFile> GetFiles(string search, VfsSearchFlags flags);        //Gets all files in the directory that matches
        public abstract IEnumerable<VfsDirectory> GetDirectories(string search, VfsSearchFlags flags);  //Gets all directiories in the directory
        public abstract IEnumerable<VfsEntry> GetEntries(string search, VfsSearchFlags flags);     //Gets everything in the directory
        #endregion
        #region Overload Wrappers
        /// <summary>
        /// Gets all files in the directory, without recursion
        /// </summary>
        public IEnumerable<VfsFile> GetFiles() => GetFiles("*", VfsSearchFlags.None);
        /// <summary>
        /// Gets all files in the directory that match search, without recursion
        /// </summary>
        public IEnumerable<VfsFile> GetFiles(string search) => GetFiles(search, VfsSearchFlags.None);
        /// <summary>
        /// Gets all directories in directory, without recursion
        /// </summary>
        public IEnumerable<VfsDirectory> GetDirectories() => GetDirectories("*", VfsSearchFlags.None);
        /// <summary>
        /// Gets all directories in directory that match search, without recursion
        /// </summary>
        public IEnumerable<VfsDirectory> GetDirectories(string search) => GetDirectories(search, VfsSearchFlags.None);
        /// <summary>
        /// Gets all entries in directory without recursion
        /// </summary>
        public IEnumerable<VfsEntry> GetEntries() => GetEntries("*", VfsSearchFlags.None);
        /// <summary>
        /// Gets all entries in directory that match search without recursion
        /// </summary>
        public IEnumerable<VfsEntry> GetEntries(string search) => GetEntries(search, VfsSearchFlags.None);
        /// <summary>
        /// Copies every entry in the directory to target
        /// </summary>
        public override void CopyTo(VfsEntry target, CopyPolicy policy) => CopyTo(target, "*", policy);
        #endregion

        public abstract VfsEntry Open(VfsEntry entry);

        protected VfsDirectory(NetworkCredential credentials) : base(credentials)
        {
        }

        public void CopyTo(VfsEntry target, string filter, CopyPolicy policy)
        {
            if (!Exists)
                throw new DirectoryNotFoundException();
            if (!(target is VfsDirectory))
                throw new System.NotSupportedException();

            if (policy != CopyPolicy.Exists)
            {
                if (!target.Exists)
                    (target as VfsDirectory).Create();
            }

            foreach (var file in GetEntries(filter))
                file.CopyTo((target as VfsDirectory).Open(file), policy);
        }

        public virtual VfsEntry Open(string name) => VfsEntry.Open(Combine(name), Credential);
        public virtual TEntry Open<TEntry>(string name) where TEntry : VfsEntry
            => typeof(TEntry) == typeof(VfsFile) ? VfsFile.Open(Combine(name), Credential) as TEntry : typeof(TEntry) == typeof(VfsDirectory) ? Open(Combine(name), Credential) as TEntry : VfsEntry.Open(Combine(name), Credential) as TEntry;
        public virtual VfsFile OpenFile(string name) => VfsFile.Open(Combine(name), Credential);
        public virtual VfsDirectory OpenDirectory(string name) => Open(Combine(name), Credential);

        public static VfsDirectory Open(System.Uri uri, NetworkCredential credentials = null)
        {
            if (credentials == null)
                credentials = VfsEntry.ExtractCredential(uri);

            if (uri.Scheme == System.Uri.UriSchemeFile)
            {
                if (!string.IsNullOrEmpty(uri.Host))
                {
                    if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                        return new LocalShare(uri.LocalPath, credentials);
                    else throw new System.NotImplementedException();
                }
                else return new LocalDirectory(uri.LocalPath, credentials);
            }
            else if (uri.Scheme == "ftp") throw new System.NotImplementedException();
            else if (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps) return new HttpDirectory(uri, credentials);
            throw new System.NotSupportedException();
        }
        public static VfsDirectory Open(string path, NetworkCredential credentials = null) => Open(VfsEntry.ParseUri(path, true), credentials);

        public void Delete(string filter)
        {
            if (!Exists) return;
            foreach (var file in GetEntries(filter))
                file.Delete();
        }

        public static System.Uri ParseUri(string path) => VfsEntry.ParseUri(path, true);
    }
    public enum VfsSearchFlags
    {
        /// <summary>
        /// No extra search flags
        /// </summary>
        None = 0,
        /// <summary>
        /// Enables recursive search in the directory, including sub-directories
        /// </summary>
        Recursive = 1 << 0,
        /// <summary>
        /// Runs searches it immediately instead of lazily
        /// </summary>
        FetchAll = 1 << 30
    }
}
