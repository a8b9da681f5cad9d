using System;
using System.Collections.Generic;
using Galdezo.AzureStorage;
using System.IO;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.Logger;
using System.Threading;

namespace Galdezo.Server.BLL {
    /// <summary>
    /// Implements a cloud storage provider on Microsoft Azure
    /// </summary>
    internal class AzureStorage : Storage {
        private readonly string m_directAccessDomain;
        private readonly BlobService m_azureService;
        private readonly string m_container;
        private readonly BlobService.AccessTier m_tier;
        private readonly Uri m_uri;
        private readonly DirectStorageAccess m_access;
        private readonly string m_directAccessUri;

        /// <summary>
        /// Returns wether the azure storage is available or not
        /// </summary>
        public override bool Available {
            get {
                try {
                    return m_azureService.Available(m_container);
                } catch (Exception ex) {
                    LogManager.Write( LogLevel.Error, i18n.GetText("azs000 azure storage not available"), ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns if the connection allows direct file access, otherwise it is proxied through the server
        /// </summary>
        public override DirectStorageAccess DirectAccess {
            get { return m_access; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorage"/> class.
        /// </summary>
        /// <param name="azure">Azure service</param>
        /// <param name="accessTire">Access treat level for stored files</param>
        protected AzureStorage(BlobService azure, string container, BlobService.AccessTier accessTire, DirectStorageAccess directAccess, string directAccessUri, string directAccessDomain) {
            m_tier = accessTire;
            m_container = container;
            m_azureService = azure;
            m_uri = Uri.TryCreate(directAccessUri, UriKind.Absolute, out Uri uri) ? uri : null;
            m_directAccessDomain = directAccessDomain;
            m_access = string.IsNullOrWhiteSpace(directAccessDomain) ? DirectStorageAccess.Disabled : directAccess;
            m_directAccessUri = m_uri != null ? m_uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) : m_azureService.AccountUri;

            LogManager.Write( LogLevel.Debug, i18n.GetText("azs000 azure storage account") + m_azureService.AccountUri);
            LogManager.Write( LogLevel.Debug, i18n.GetText("azs000 azure storage container") + container);
            LogManager.Write( LogLevel.Debug, i18n.GetText("azs000 azure storage access tier") + accessTire.ToString());
            LogManager.Write( LogLevel.Debug, i18n.GetText("azs000 azure storage authentication") + (m_azureService.Authentication == BlobService.AuthMethod.SharedKey ? i18n.GetText("azs000 azure storage authentication service account") : i18n.GetText("azs000 azure storage authentication shared access")));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorage"/> class.
        /// </summary>
        /// <param name="account">Azure account uri</param>
        /// <param name="container">Container for azure objects</param>
        /// <param name="accessTire">Access treat level for stored files</param>
        internal AzureStorage(string account, string container, BlobService.AccessTier accessTire, DirectStorageAccess directAccess, string directAccessUri, string directAccessDomain) : this(new BlobService(account), container: container, accessTire, directAccess, directAccessUri, directAccessDomain) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorage"/> class.
        /// </summary>
        /// <param name="account">Azure account uri</param>
        /// <param name="secret">Container access container</param>
        /// <param name="container">Container for azure objects</param>
        /// <param name="accessTire">Access treat level for stored files</param>
        internal AzureStorage(string account, string secret, string container, BlobService.AccessTier accessTire, DirectStorageAccess directAccess, string directAccessUri, string directAccessDomain) : this(new BlobService(account, secret), container: container, accessTire, directAccess, directAccessUri, directAccessDomain) {
        }

        /// <summary>
        /// Create a temporary file for writing directyl to azure container storage
        /// </summary>
        /// <param name="id">Unique temp file id</param>
        /// <returns>Returns the temporary file</returns>
        public override Stream CreateTempFile(Guid id) {
            // create blob object
            return m_azureService.WriteBlob(m_container, id.ToString(), new BlobCreationOptions() { AccessTier = BlobService.AccessTier.Hot, Metadata = new Dictionary<string, string>() { { "galdezo_temp", "true" } } });
        }

        /// <summary>
        /// Remove an existing temporary file
        /// </summary>
        /// <param name="id">Unique id of the temp file</param>
        /// <returns>Returns if the file has been removed</returns>
        public override bool RemoveTempFile(Guid id) {
            return RemoveFile(id);
        }

        /// <summary>
        /// Returns if a temporary file exists
        /// </summary>
        /// <param name="id">Unique id of the temp file</param>
        /// <returns>Returns if the temprary file exists</returns>
        public override bool TempFileExists(Guid id) {
            try {
                var blob = m_azureService.GetBlobInfo( m_container, id.ToString());
                if (blob is BlobInfo info && info.Metadata.TryGetValue("galdezo_temp", out string temp))
                    return Convert.ToBoolean(temp);
            } catch (AzureStorageException ex) {
                if (ex.Code == "BlobNotFound") return false;
                LogManager.Write(LogLevel.Error, ex);
            }
            return false;
        }

        /// <summary>
        /// Returns default file informatun for a temporary file it exists
        /// </summary>
        /// <param name="id">Unique id of the temp file</param>
        /// <returns>Returns the file information or null</returns>
        public override StorageFileInfo TempFileInfo(Guid id) {
            try {
                var blob = m_azureService.GetBlobInfo(m_container, id.ToString());
                if (blob is BlobInfo info && info.Metadata.TryGetValue("galdezo_temp", out string temp)) {
                    if (!Convert.ToBoolean(temp)) return null;
                } else {
                    return null;
                }
                return new StorageFileInfo(id, true, !blob.Deleted, blob.ContentLength, blob.LastModifiedTime);
            } catch (Exception ex) { LogManager.Write( LogLevel.Warning, ex); }
            return null;
        }

        /// <summary>
        /// Returns unsorted list of all temporary filesw in storage or empty
        /// </summary>
        /// <returns>Returns list of all temporary files</returns>
        public override IEnumerable<StorageFileInfo> ListTempFiles() {
            foreach (var blob in m_azureService.ListBlobs(m_container, includeMetadata: true)) {
                if (!Guid.TryParse(blob.Name, out Guid id)) continue;
                if (blob.Metadata.TryGetValue("galdezo_temp", out string temp) && Convert.ToBoolean(temp))
                    yield return new StorageFileInfo(id, true, !blob.Deleted, blob.ContentLength, blob.LastModifiedTime);
            }
        }

        /// <summary>
        /// Move a temporary file to it's permanent location (Is usally a rename operation or azure block creation)
        /// </summary>
        /// <param name="id">Id of the temporary file</param>
        /// <param name="fileId">Id of the permanent file</param>
        /// <returns>If operation was successful</returns>
        public override bool CommitTempFile(Guid id, string name) {
            try {
                var blob = m_azureService.GetBlobInfo(m_container, id.ToString());
                // check identity
                if (blob is BlobInfo info && info.Metadata.TryGetValue("galdezo_temp", out string temp) && Convert.ToBoolean(temp)) {
                    // remove metadata
                    m_azureService.SetBlobMetadata(m_container, id.ToString(), new Dictionary<string, string>() { { "galdezo_temp", "false" } });
                    if (m_tier != BlobService.AccessTier.Hot) m_azureService.SetBlobTier(m_container, id.ToString(), m_tier); // update tier
                } else { return false; }
                // done
                return true;
            } catch (Exception ex) { LogManager.Write( LogLevel.Warning, ex); }
            return false;
        }

        /// <summary>
        /// Store a temporary file as a permanent file (copy operation)
        /// </summary>
        /// <param name="id">Id of the temporary file</param>
        /// <param name="fileId">Id of the permanent file</param>
        /// <returns>If operation was successful</returns>
        public override bool CommitTempFileAs(Guid id, Guid fileId, string name) {
            // check if temp file exsits
            try {
                var blob = m_azureService.GetBlobInfo(m_container, id.ToString());
                // check identity
                if (blob is BlobInfo info && info.Metadata.TryGetValue("galdezo_temp", out string temp) == true && Convert.ToBoolean(temp)) {
                    // check if we have an 0 length file, which azure cannot handle
                    if (info.ContentLength == 0) {
                        using (Stream inStream = m_azureService.WriteBlob(m_container, fileId.ToString(), new BlobCreationOptions() {AccessTier = m_tier, Metadata = new Dictionary<string, string>() {{ "galdezo_temp", "false" }}}))
                        { }
                        m_azureService.DeleteBlob(m_container, id.ToString());
                        LogManager.Write(LogLevel.Debug, i18n.GetText("azs200 azure storage empty file copy"), id, fileId);
                    // do azure copy operation
                    } else {
                        m_azureService.CopyBlob(m_container, fileId.ToString(), m_container, id.ToString(), new BlobCopyOptions() {AccessTier = m_tier, Metadata = new Dictionary<string, string>() { { "galdezo_temp", "false" } }});
                        LogManager.Write(LogLevel.Debug, i18n.GetText("azs201 azure storage file copy initiated"), id, fileId);
                        // wait until copied
                        Thread.Sleep(1000);
                        BlobService.CopyStatus status = BlobService.CopyStatus.Pending;
                        while ((status = m_azureService.GetBlobInfo(m_container, fileId.ToString()).CopyStatus) == BlobService.CopyStatus.Pending) Thread.Sleep(2000);
                        if (status != BlobService.CopyStatus.Success) throw new Exception(i18n.GetText("azs202 azure storage file copy failed") + status.ToString());
                        // cleanup temp
                        m_azureService.DeleteBlob(m_container, id.ToString());
                        LogManager.Write(LogLevel.Debug, i18n.GetText("azs203 azure storage file copy completed"), id, fileId);
                    }
                } else { return false; }
                // done
                return true;
            } catch (Exception ex) { LogManager.Write( LogLevel.Warning, ex); return false; }
        }

        /// <summary>
        /// Checks if a file exists
        /// </summary>
        /// <param name="id">Id of the file</param>
        /// <returns>If the file exists</returns>
        public override bool FileExists(Guid id) {
            try {
                var blob = m_azureService.GetBlobInfo(m_container, id.ToString());
                if (blob == null) return false;
                if (blob is BlobInfo info && info.Metadata.TryGetValue("galdezo_temp", out string temp))
                    return !Convert.ToBoolean(temp);
                else
                    return true; // no metadata, we treat it as ok
            } catch (AzureStorageException ex) {
                if (ex.Code == "BlobNotFound") return false;
                LogManager.Write(LogLevel.Error, ex);
            }
            return false;
        }

        /// <summary>
        /// Returns default file informatun for a file it exists
        /// </summary>
        /// <param name="id">Id of the file</param>
        /// <returns>Returns the file information or null</returns>
        public override StorageFileInfo FileInfo(Guid id) {
            try {
                var blob = m_azureService.GetBlobInfo(m_container, id.ToString());
                if (blob == null) return null;
                if (blob is BlobInfo info && info.Metadata.TryGetValue("galdezo_temp", out string temp)) {
                    if (Convert.ToBoolean(temp)) return null;
                }
                return new StorageFileInfo(id, false, !blob.Deleted, blob.ContentLength, blob.LastModifiedTime);
            } catch (Exception ex) { LogManager.Write( LogLevel.Error, ex); }
            return null;
        }

        /// <summary>
        /// Opens a file for reading
        /// </summary>
        /// <param name="id">Id of the file</param>
        /// <returns>Returns the file</returns>
        public override Stream ReadFile(Guid id) {
            try {
                return m_azureService.GetBlob(m_container, id.ToString(), restoreStream: true);
            } catch (AzureStorageException ex) {
                if (ex.Code == "BlobNotFound") throw new FileNotFoundException(string.Format(i18n.GetText("azs206 azure storage blob does not exist on server"), id.ToString()), ex);
                throw;
            }
        }

        /// <summary>
        /// Return the direct access string for a file
        /// </summary>
        /// <param name="id">Id of the file</param>
        /// <returns>Returns the n azure storage uri</returns>
        public override string GetDirectAccessPath(Guid id) {
            if (m_uri != null) {
                return new Uri(m_uri, "/" + Uri.EscapeDataString(m_container) + "/" + id.ToString() + m_directAccessDomain).ToString();
            } else {
                return m_azureService.AccountUri + Uri.EscapeDataString(m_container) + "/" + id.ToString() + m_directAccessDomain;
            }
        }

        /// <summary>
        /// Returns the direct access uri domain for the given storage
        /// </summary>
        public override string DirectAccessDomain { get { return m_directAccessUri; } }

        /// <summary>
        /// Remove an existing file
        /// </summary>
        /// <param name="id">Unique id of the file</param>
        /// <returns>Returns if the file has been removed</returns>
        public override bool RemoveFile(Guid id) {
            // delete blob from azure storage
            try {
                m_azureService.DeleteBlob(m_container, id.ToString());
            } catch (AzureStorageException ex) {
                if (ex.Code != "BlobNotFound") throw;
            }
            // done
            return true;
        }

        /// <summary>
        /// Returns unsorted list of all files in storage or empty
        /// </summary>
        /// <returns>Returns list of all files</returns>
        public override IEnumerable<StorageFileInfo> ListFiles() {
            foreach (var blob in m_azureService.ListBlobs(m_container, includeMetadata: true)) {
                if (!Guid.TryParse(blob.Name, out Guid id)) continue;
                if (blob.Metadata.TryGetValue("galdezo_temp", out string temp) && Convert.ToBoolean(temp)) continue;
                yield return new StorageFileInfo(id, false, !blob.Deleted, blob.ContentLength, blob.LastModifiedTime);
            }
        }
    }
}
