using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Galdezo.Common;

namespace Galdezo.AzureStorage
{
    /// <summary>
    /// Provides access to the BLOB storage service.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public partial class BlobService : IDisposable
    {
        private string accountUri;
        private readonly AuthHandler authenticator;
        private bool disposed;

        /// <summary>
        /// Gets the account URI.
        /// </summary>
        /// <value>
        /// The account URI.
        /// </value>
        public string AccountUri
        {
            get { return accountUri; }
            private set { accountUri = value; }
        }

        /// <summary>
        /// Gets the current authentication method.
        /// </summary>
        /// <value>
        /// The authentication.
        /// </value>
        public AuthMethod Authentication => authenticator.AuthScheme;

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobService"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public BlobService(string connectionString)
        {
            var paramDict = new NameValueCollection();
            foreach (var p in connectionString.Split(new [] { ';' }))
            {
                var index = p.IndexOf('=');
                if (index > 0)
                {
                    paramDict.Add(p.Substring(0, index), p.Substring(index + 1));
                }
            }

            string serviceEndpoint;
            if (!string.IsNullOrEmpty(paramDict.Get(ParamProtocol)))
            {
                serviceEndpoint = paramDict.Get(ParamProtocol) + ProtocolSeperator;
            }
            else
            {
                serviceEndpoint = DefaultProtocol;
            }

            if (string.IsNullOrEmpty(paramDict.Get(ParamAccount)))
            {
                throw new Exception("The account name '" + ParamAccount + "' is missing.");
            }

            var accountName = paramDict.Get(ParamAccount);

            serviceEndpoint += accountName;
            serviceEndpoint += Suffix;

            if (!string.IsNullOrEmpty(paramDict.Get(ParamEndpointSuffix)))
            {
                serviceEndpoint += paramDict.Get(ParamEndpointSuffix);
            }
            else
            {
                serviceEndpoint += DefaultEndpoint;
            }

            if (string.IsNullOrEmpty(paramDict.Get(ParamKey)))
            {
                throw new Exception("The account key '" + ParamKey + "' is missing.");
            }

            AccountUri = serviceEndpoint;
            if (!AccountUri.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                AccountUri += Path.AltDirectorySeparatorChar;
            }

            authenticator = new SharedKeyAuth(accountName, Convert.FromBase64String(paramDict.Get(ParamKey)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobService"/> class.
        /// </summary>
        /// <param name="accountUri">The account URI.</param>
        /// <param name="accountName">Name of the account.</param>
        /// <param name="accountKey">The account key.</param>
        public BlobService(string accountUri, string accountName, byte[] accountKey)
        {
            AccountUri = accountUri;
            if (!AccountUri.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                AccountUri += Path.AltDirectorySeparatorChar;
            }

            authenticator = new SharedKeyAuth(accountName, accountKey);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobService"/> class.
        /// </summary>
        /// <param name="accountUri">The account URI.</param>
        /// <param name="sasQuery">The shared access signature.</param>
        public BlobService(string accountUri, string sasQuery)
        {
            AccountUri = accountUri;
            if (!AccountUri.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                AccountUri += Path.AltDirectorySeparatorChar;
            }

            authenticator = new SasAuth(sasQuery);
        }

        /// <summary>
        /// Gets the content of the BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="restoreStream">Set to <c>true</c> if you want to restore the stream to the initial position.</param>
        /// <returns>The BLOB's content as stream.</returns>
        public Stream GetBlob(string container, string name, bool restoreStream = false)
        {
            return GetBlobAsync(container, name, null, restoreStream).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets the content of the BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="leaseId">An optional lease id in case a lease is active on the BLOB.</param>
        /// <param name="restoreStream">Set to <c>true</c> if you want to restore the stream to the initial position.</param>
        /// <returns>The BLOB's content as stream.</returns>
        public Stream GetBlob(string container, string name, Guid? leaseId, bool restoreStream = false)
        {
            return GetBlobAsync(container, name, leaseId, restoreStream).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets the content of the BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="restoreStream">Set to <c>true</c> if you want to restore the stream to the initial position.</param>
        /// <returns>The BLOB's content as stream.</returns>
        public async Task<Stream> GetBlobAsync(string container, string name, bool restoreStream = false)
        {
            long length;
            var memStream = OpenBlobRange(container, name, null, out length, 0, -1);
            if (restoreStream)
            {
                memStream.Position = 0;
            }

            return memStream;
        }

        /// <summary>
        /// Gets the content of the BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="leaseId">An optional lease id in case a lease is active on the BLOB.</param>
        /// <param name="restoreStream">Set to <c>true</c> if you want to restore the stream to the initial position.</param>
        /// <returns>The BLOB's content as stream.</returns>
        public async Task<Stream> GetBlobAsync(string container, string name, Guid? leaseId, bool restoreStream = false)
        {
            long length;
            var memStream = OpenBlobRange(container, name, leaseId, out length, 0, -1);
            if (restoreStream)
            {
                memStream.Position = 0;
            }

            return memStream;
        }

        internal Stream OpenBlobRange(string container, string name, Guid? leaseId, out long length, long start, long end = -1)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + container + Path.AltDirectorySeparatorChar + name)) as HttpWebRequest;
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(BlobService.DatesAreInvariant));
            request.Headers.Add("x-ms-version", BlobService.CurrentVersion);
            if (end == -1)
            {
                request.Headers.Add("x-ms-range", "bytes=" + start + "-"); // read whole blob from the offset
            }
            else
            {
                request.Headers.Add("x-ms-range", "bytes=" + start + "-" + end); // read from the offset to the end
            }

            if (leaseId != null)
            {
                request.Headers.Add("x-ms-lease-id", leaseId.ToString());
            }

            authenticator.Sign(request);

            try
            {
                var response = request.GetResponse();
                length = response.ContentLength;
                return response.GetResponseStream();
            }
            catch (WebException wex)
            {
                AzureStorageException azureException;
                if (AzureStorageException.TryParseResponse(wex, out azureException))
                {
                    throw azureException;
                }

                throw;
            }
        }

        /// <summary>
        /// Gets information about the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <returns>The information about the BLOB.</returns>
        public BlobInfo GetBlobInfo(string container, string name)
        {
            return GetBlobInfoAsync(container, name, null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets information about the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="leaseId">An optional lease id in case a lease is active on the BLOB.</param>
        /// <returns>
        /// The information about the BLOB.
        /// </returns>
        public BlobInfo GetBlobInfo(string container, string name, Guid? leaseId)
        {
            return GetBlobInfoAsync(container, name, leaseId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets information about the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        /// The information about the BLOB.
        /// </returns>
        public async Task<BlobInfo> GetBlobInfoAsync(string container, string name)
        {
            return await GetBlobInfoAsync(container, name, null);
        }

        /// <summary>
        /// Gets information about the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="leaseId">An optional lease id in case a lease is active on the BLOB.</param>
        /// <returns>
        /// The information about the BLOB.
        /// </returns>
        public async Task<BlobInfo> GetBlobInfoAsync(string container, string name, Guid? leaseId)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + container + Path.AltDirectorySeparatorChar + name)) as HttpWebRequest;
            request.Method = "HEAD";
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(BlobService.DatesAreInvariant));
            request.Headers.Add("x-ms-version", BlobService.CurrentVersion);

            if (leaseId != null)
            {
                request.Headers.Add("x-ms-lease-id", leaseId.ToString());
            }

            authenticator.Sign(request);

            using (var response = (await request.GetResponseAsync()) as HttpWebResponse)
            {
                return new BlobInfo(response) { Name = name, Container = container };
            }
        }

        /// <summary>
        /// Gets information about the blob container.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <returns>The information about the BLOB container.</returns>
        public BlobContainerInfo GetBlobContainerInfo(string container)
        {
            return GetBlobContainerInfoAsync(container, null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets information about the blob container.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="leaseId">An optional lease id in case the container has an active lease.</param>
        /// <returns>The information about the BLOB container.</returns>
        public BlobContainerInfo GetBlobContainerInfo(string container, Guid? leaseId)
        {
            return GetBlobContainerInfoAsync(container, leaseId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets information about the blob container.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <returns>The information about the BLOB container.</returns>
        public async Task<BlobContainerInfo> GetBlobContainerInfoAsync(string container)
        {
            return await GetBlobContainerInfoAsync(container, null);
        }

        /// <summary>
        /// Gets information about the blob container.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="leaseId">An optional lease id in case the container has an active lease.</param>
        /// <returns>The information about the BLOB container.</returns>
        public async Task<BlobContainerInfo> GetBlobContainerInfoAsync(string container, Guid? leaseId)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + container + "?restype=container&comp=metadata")) as HttpWebRequest;
            request.Method = "GET";
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(BlobService.DatesAreInvariant));
            request.Headers.Add("x-ms-version", BlobService.CurrentVersion);

            if (leaseId != null)
            {
                request.Headers.Add("x-ms-lease-id", leaseId.ToString());
            }

            authenticator.Sign(request);

            using (var response = (await request.GetResponseAsync()) as HttpWebResponse)
            {
                return new BlobContainerInfo(response) { Container = container };
            }
        }

        /// <summary>
        /// Deletes the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <returns>The HTTP status code.</returns>
        public HttpStatusCode DeleteBlob(string container, string name)
        {
            return DeleteBlobAsync(container, name, null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="leaseId">An optional lease id in case the container has an active lease.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public HttpStatusCode DeleteBlob(string container, string name, Guid? leaseId)
        {
            return DeleteBlobAsync(container, name, leaseId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public async Task<HttpStatusCode> DeleteBlobAsync(string container, string name)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + container + Path.AltDirectorySeparatorChar + name)) as HttpWebRequest;
            request.Method = "DELETE";
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(BlobService.DatesAreInvariant));
            request.Headers.Add("x-ms-version", BlobService.CurrentVersion);
            authenticator.Sign(request);

            try
            {
                using (var response = (await request.GetResponseAsync()) as HttpWebResponse)
                {
                    return response.StatusCode;
                }
            }
            catch (WebException wex)
            {
                AzureStorageException azureException;
                if (AzureStorageException.TryParseResponse(wex, out azureException))
                {
                    return azureException.HttpStatus;
                }

                throw;
            }
        }

        /// <summary>
        /// Deletes the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="leaseId">An optional lease id in case the container has an active lease.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public async Task<HttpStatusCode> DeleteBlobAsync(string container, string name, Guid? leaseId)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + container + Path.AltDirectorySeparatorChar + name)) as HttpWebRequest;
            request.Method = "DELETE";
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(BlobService.DatesAreInvariant));
            request.Headers.Add("x-ms-version", BlobService.CurrentVersion);

            if (leaseId != null)
            {
                request.Headers.Add("x-ms-lease-id", leaseId.ToString());
            }

            authenticator.Sign(request);

            try
            {
                using (var response = (await request.GetResponseAsync()) as HttpWebResponse)
                {
                    return response.StatusCode;
                }
            }
            catch (WebException wex)
            {
                AzureStorageException azureException;
                if (AzureStorageException.TryParseResponse(wex, out azureException))
                {
                    return azureException.HttpStatus;
                }

                throw;
            }
        }

        /// <summary>
        /// Undeletes the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <returns>The HTTP status code.</returns>
        public HttpStatusCode UndeleteBlob(string container, string name)
        {
            return UndeleteBlobAsync(container, name).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Undeletes the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <returns>The HTTP status code.</returns>
        public async Task<HttpStatusCode> UndeleteBlobAsync(string container, string name)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + container + Path.AltDirectorySeparatorChar + name + "?comp=undelete")) as HttpWebRequest;
            request.Method = "PUT";
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(BlobService.DatesAreInvariant));
            request.Headers.Add("x-ms-version", BlobService.CurrentVersion);
            authenticator.Sign(request);

            try
            {
                using (var response = (await request.GetResponseAsync()) as HttpWebResponse)
                {
                    return response.StatusCode;
                }
            }
            catch (WebException wex)
            {
                AzureStorageException azureException;
                if (AzureStorageException.TryParseResponse(wex, out azureException))
                {
                    return azureException.HttpStatus;
                }

                throw;
            }
        }

        private List<BlobInfo> ParseBlobList(Stream stream, ref string continuationMarker)
        {
            continuationMarker = null;
            string prefix;
            var list = new List<BlobInfo>();
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { XmlResolver = null }))
            {
                if (reader.MoveToContent() != XmlNodeType.Element)
                {
                    return list;
                }

                reader.MoveToAttribute("ContainerName");
                prefix = reader.Value;
                reader.MoveToElement();

                reader.ReadStartElement("EnumerationResults");
                if (reader.IsEmptyElement)
                {
                    return list;
                }

                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (reader.Name == "Blobs")
                    {
                        if (reader.IsEmptyElement)
                        {
                            return list;
                        }

                        reader.ReadStartElement("Blobs");
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            if (reader.Name == "Blob")
                            {
                                var wasEmpty = reader.IsEmptyElement;
                                reader.ReadStartElement("Blob");
                                if (wasEmpty)
                                {
                                    continue;
                                }

                                var info = new BlobInfo(true) { Container = prefix };
                                info.ReadFromXml(reader);
                                list.Add(info);

                                reader.ReadEndElement();
                            }
                            else
                            {
                                reader.Skip();
                            }
                        }

                        reader.ReadEndElement();
                    }
                    else if (reader.Name == "NextMarker")
                    {
                        var marker = reader.ReadElementContentAsString("NextMarker", "");
                        if (!string.IsNullOrEmpty(marker))
                        {
                            continuationMarker = marker;
                        }
                    }
                    else
                    {
                        reader.Skip();
                    }
                }

                reader.ReadEndElement();
            }

            return list;
        }

        /// <summary>
        /// Determines whether the specified container is available.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <returns>
        ///   <c>True</c> if the specified container is available; otherwise, <c>false</c>.
        /// </returns>
        public bool Available(string container)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + container + "?restype=container&comp=list")) as HttpWebRequest;
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(BlobService.DatesAreInvariant));
            request.Headers.Add("x-ms-version", BlobService.CurrentVersion);
            authenticator.Sign(request);

            using (var response = request.GetResponse()) { }
            return true;
        }

        /// <summary>
        /// Lists the BLOBs.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="includeMetadata">if set to <c>true</c> include metadata. This will slow down the query performance.</param>
        /// <returns>An enumerator of BlobInfo instances.</returns>
        public IEnumerable<BlobInfo> ListBlobs(string container, bool includeMetadata = false)
        {
            return this.ListBlobs(container, null, false, includeMetadata);
        }

        /// <summary>
        /// Lists the BLOBs.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="prefixFilter">The prefix filter.</param>
        /// <param name="includeMetadata">if set to <c>true</c> include metadata. This will slow down the query performance.</param>
        /// <returns>An enumerator of BlobInfo instances.</returns>
        public IEnumerable<BlobInfo> ListBlobs(string container, string prefixFilter, bool includeMetadata = false)
        {
            return this.ListBlobs(container, prefixFilter, false, includeMetadata);
        }

        /// <summary>
        /// Lists the BLOBs.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="prefixFilter">The prefix filter.</param>
        /// <param name="includeDeleted">if set to <c>true</c> [include deleted].</param>
        /// <param name="includeMetadata">if set to <c>true</c> [include metadata].</param>
        /// <returns>An enumerator of BlobInfo instances</returns>
        public IEnumerable<BlobInfo> ListBlobs(string container, string prefixFilter, bool includeDeleted, bool includeMetadata = false)
        {
            var marker = string.Empty;
            do
            {
                WebRequest request;
                if (string.IsNullOrEmpty(prefixFilter))
                {
                    request = WebRequest.Create(authenticator.Sign(this.AccountUri + container + "?restype=container&comp=list&marker=" + marker));
                }
                else
                {
                    request = WebRequest.Create(authenticator.Sign(this.AccountUri + container + "?restype=container&comp=list&prefix=" + prefixFilter + "&marker=" + marker));
                }

                request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(BlobService.DatesAreInvariant));
                request.Headers.Add("x-ms-version", BlobService.CurrentVersion);

                if (includeDeleted || includeMetadata)
                {
                    var param = string.Empty;
                    if (includeDeleted)
                    {
                        param = "deleted=true";
                    }

                    if (includeMetadata)
                    {
                        param += (string.IsNullOrEmpty(param) ? string.Empty : ",") + "metadata=true";
                    }

                    request.Headers.Add("x-ms-include", param);
                }

                authenticator.Sign(request);

                using (var response = request.GetResponse())
                {
                    using (var stream = new BufferedStream(response.GetResponseStream(), 64 * 1024))
                    {
                        stream.ReadTimeout = 20000;
                        foreach (var info in this.ParseBlobList(stream, ref marker))
                        {
                            if (!string.IsNullOrEmpty(info.Prefix) && !info.Prefix.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                            {
                                info.Prefix += Path.AltDirectorySeparatorChar;
                            }

                            if (info.Container.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                            {
                                info.Container = info.Container.TrimEnd(Path.AltDirectorySeparatorChar);
                            }

                            if (!string.IsNullOrEmpty(info.Prefix))
                            {
                                info.Path = info.Container + Path.AltDirectorySeparatorChar + info.Prefix + info.Name;
                            }
                            else
                            {
                                info.Path = info.Container + Path.AltDirectorySeparatorChar + info.Name;
                            }

                            yield return info;
                        }
                    }
                }
            }
            while (!string.IsNullOrEmpty(marker));
        }

        /// <summary>
        /// Writes a BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <returns>Writable stream</returns>
        public Stream WriteBlob(string container, string name, BlobType blobType)
        {
            var options = new BlobCreationOptions { BlobType = blobType };
            return WriteBlob(container, name, options);
        }

        /// <summary>
        /// Writes a BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="accessTier">The access tier.</param>
        /// <returns>Writable stream</returns>
        public Stream WriteBlob(string container, string name, BlobType blobType, AccessTier accessTier)
        {
            var options = new BlobCreationOptions { BlobType = blobType, AccessTier = accessTier };
            return WriteBlob(container, name, options);
        }

        /// <summary>
        /// Writes a BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="accessTier">The access tier.</param>
        /// <param name="leaseId">An optional lease id in case a lease is active on the BLOB.</param>
        /// <returns>Writable stream</returns>
        public Stream WriteBlob(string container, string name, BlobType blobType, AccessTier accessTier, Guid? leaseId)
        {
            var options = new BlobCreationOptions { BlobType = blobType, AccessTier = accessTier, LeaseId = leaseId };
            return WriteBlob(container, name, options);
        }

        /// <summary>
        /// Writes a BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="leaseId">An optional lease id in case a lease is active on the BLOB.</param>
        /// <returns>Writable stream</returns>
        public Stream WriteBlob(string container, string name, BlobType blobType, Guid? leaseId)
        {
            var options = new BlobCreationOptions { BlobType = blobType, LeaseId = leaseId };
            return WriteBlob(container, name, options);
        }
        
        /// <summary>
        /// Writes a BLOB.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="options">The options.</param>
        /// <returns>
        /// Writable stream
        /// </returns>
        public Stream WriteBlob(string container, string name, BlobCreationOptions options)
        {
            return new BlobUploadStream(this, container, name, options);
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public HttpStatusCode PutBlob(
            string container,
            string name,
            Stream stream,
            long size,
            BlobType blobType)
        {
            var options = new BlobCreationOptions();
            options.BlobType = blobType;

            return PutBlobAsync(container, name, stream, size, options).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="accessTier">The access tier (only supported for page-blobs).</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public HttpStatusCode PutBlob(
            string container,
            string name,
            Stream stream,
            long size,
            BlobType blobType,
            AccessTier accessTier)
        {
            var options = new BlobCreationOptions();
            options.BlobType = blobType;
            options.AccessTier = accessTier;

            return PutBlobAsync(container, name, stream, size, options).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="accessTier">The access tier (only supported for page-blobs).</param>
        /// <param name="leaseId">An optional lease id in case the container has an active lease.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public HttpStatusCode PutBlob(
            string container,
            string name,
            Stream stream,
            long size,
            BlobType blobType,
            AccessTier accessTier,
            Guid? leaseId)
        {
            var options = new BlobCreationOptions();
            options.BlobType = blobType;
            options.AccessTier = accessTier;
            options.LeaseId = leaseId;

            return PutBlobAsync(container, name, stream, size, options).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="leaseId">An optional lease id in case the container has an active lease.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public HttpStatusCode PutBlob(
            string container,
            string name,
            Stream stream,
            long size,
            BlobType blobType,
            Guid? leaseId)
        {
            var options = new BlobCreationOptions();
            options.BlobType = blobType;
            options.LeaseId = leaseId;

            return PutBlobAsync(container, name, stream, size, options).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="options">The options.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public HttpStatusCode PutBlob(
            string container,
            string name,
            Stream stream,
            long size,
            BlobCreationOptions options)
        {
            return PutBlobAsync(container, name, stream, size, options).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public async Task<HttpStatusCode> PutBlobAsync(
            string container,
            string name,
            Stream stream,
            long size,
            BlobType blobType)
        {
            var options = new BlobCreationOptions();
            options.BlobType = blobType;

            return await PutBlobAsync(container, name, stream, size, options);
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="accessTier">The access tier (only supported for page-blobs).</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public async Task<HttpStatusCode> PutBlobAsync(
            string container,
            string name,
            Stream stream,
            long size,
            BlobType blobType,
            AccessTier accessTier)
        {
            var options = new BlobCreationOptions();
            options.BlobType = blobType;
            options.AccessTier = accessTier;

            return await PutBlobAsync(container, name, stream, size, options);
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="accessTier">The access tier (only supported for page-blobs).</param>
        /// <param name="leaseId">An optional lease id in case the container has an active lease.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public async Task<HttpStatusCode> PutBlobAsync(
            string container,
            string name,
            Stream stream,
            long size,
            BlobType blobType,
            AccessTier accessTier,
            Guid? leaseId)
        {
            var options = new BlobCreationOptions();
            options.BlobType = blobType;
            options.AccessTier = accessTier;
            options.LeaseId = leaseId;

            return await PutBlobAsync(container, name, stream, size, options);
        }

        /// <summary>
        /// Puts the blob.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="blobType">Type of the BLOB.</param>
        /// <param name="leaseId">An optional lease id in case the container has an active lease.</param>
        /// <returns>
        /// The HTTP status code.
        /// </returns>
        public async Task<HttpStatusCode> PutBlobAsync(
            string container,
            string name,
            Stream stream,
            long size,
            BlobType blobType,
            Guid? leaseId)
        {
            var options = new BlobCreationOptions();
            options.BlobType = blobType;
            options.LeaseId = leaseId;

            return await PutBlobAsync(container, name, stream, size, options);
        }
    }
}
