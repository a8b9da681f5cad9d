/*
 * Defines the file store behind the server: an abstract Storage that writes into a temporary area,
 * commits temporary files under a Guid (with a content type, optionally under a new Guid), and
 * reads, lists and removes committed files. StorageFileInfo is the fixed snapshot its info and
 * list methods return. The exists and size helpers are built on the info methods, and direct
 * access is off by default.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// All values are fixed at construction, so a snapshot does not follow later changes to the
    /// file.
    /// </summary>
    public class StorageFileInfo
    {
        private readonly Guid id;
        /// <summary>
        /// Tells a temporary file from a committed one.
        /// </summary>
        private readonly bool temp;

        private readonly bool exists;
        private readonly long size;

        private readonly DateTime lastWriteTime;

        public Guid Id
        {
            get
            {
                return id;
            }
        }

        public bool Temp
        {
            get
            {
                return temp;
            }
        }

        public bool Exists
        {
            get
            {
                return exists;
            }
        }

        /// <summary>
        /// Exposes the size field; with Exists false it is whatever the storage passed in.
        /// </summary>
        public long Length
        {
            get
            {
                return size;
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                return lastWriteTime;
            }
        }

        internal StorageFileInfo(Guid id, bool temp, bool exists, long size, DateTime lastWriteTime)
        {
            this.id = id;
            this.temp = temp;

            this.exists = exists;
            this.size = size;

            this.lastWriteTime = lastWriteTime;
        }
    }

    public abstract class Storage
    {
        public abstract Stream CreateTempFile(Guid id);

        /// <summary>
        /// True unless a storage reports otherwise.
        /// </summary>
        public virtual bool Available
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Same as committing with no content type.
        /// </summary>
        public virtual bool CommitTempFile(Guid id)
        {
            return CommitTempFile(id, null);
        }

        public abstract bool CommitTempFile(Guid id, string contentType);

        public abstract bool CommitTempFileAs(Guid oldId, Guid newId, string contentType);

        /// <summary>
        /// Each helper does a full TempFileInfo lookup, so checking existence and then size costs
        /// two lookups.
        /// </summary>
        public virtual bool TempFileExists(Guid id)
        {
            return TempFileInfo(id).Exists;
        }

        public virtual long TempFileSize(Guid id)
        {
            return TempFileInfo(id).Length;
        }

        public abstract bool RemoveTempFile(Guid id);

        public abstract StorageFileInfo TempFileInfo(Guid id);

        public abstract IEnumerable<StorageFileInfo> ListTempFiles();

        /// <summary>
        /// Off by default; a storage that offers direct access also supplies a path per file and a
        /// domain.
        /// </summary>
        public virtual DirectStorageAccess DirectAccess
        {
            get
            {
                return DirectStorageAccess.Disabled;
            }
        }

        public abstract Stream ReadFile(Guid id);

        /// <summary>
        /// Null means no direct path for the file, the default for every file.
        /// </summary>
        public virtual string GetDirectAccessPath(Guid id)
        {
            return null;
        }

        public virtual string DirectAccessDomain
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Built on FileInfo like the temporary-file helpers, one lookup per call.
        /// </summary>
        public virtual bool FileExists(Guid id)
        {
            return FileInfo(id).Exists;
        }

        public virtual long FileSize(Guid id)
        {
            return FileInfo(id).Length;
        }
    
        public abstract bool RemoveFile(Guid id);

        public abstract StorageFileInfo FileInfo(Guid id);

        public abstract IEnumerable<StorageFileInfo> ListFiles();
    }
}
