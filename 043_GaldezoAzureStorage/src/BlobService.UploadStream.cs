using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using Galdezo.Common;

namespace Galdezo.AzureStorage
{
    /// <summary>
    /// Azure BLOB Service
    /// </summary>
    public partial class BlobService : IDisposable
    {
        #region Instance methodss

#if BLOBSERVICE_COPIES // also in BlobService.cs, whose copy is built (its callers pass a lease id, not a snapshot id)
        /// <summary>
        /// Get blob.
        /// </summary>
        /// <param name="containerName">Blob container</param>
        /// <param name="blobName">Blob name</param>
        /// <param name="ignoreCache">Passed on to <see cref="GetBlobAsync(string, string, Guid?, bool)" /></param>
        /// <returns>A stream instance that needs to get disposed.</returns>
        public async Task<Stream> GetBlobAsync([NotNull] string containerName, [NotNull] string blobName, bool ignoreCache)
        {
            return await GetBlobAsync(containerName, blobName, null, ignoreCache).ConfigureAwait(false);
        }
#endif

#if BLOBSERVICE_COPIES // also in BlobService.cs, whose copy is built (its callers pass a lease id, not a snapshot id)
        /// <summary>
        /// Get blob.
        /// </summary>
        /// <param name="containerName">Blob container</param>
        /// <param name="blobName">Blob name</param>
        /// <param name="versionId">Snapshot id (if any)</param>
        /// <param name="isEmpty"><c>true</c> to return a <see cref="BlobReadStream" /> instead of requesting the blob right away</param>
        /// <returns>A stream instance that needs to get disposed.</returns>
        public async Task<Stream> GetBlobAsync([NotNull] string containerName, [NotNull] string blobName, Guid? versionId = null, bool isEmpty = true)
        {
            if (isEmpty)
            {
                return new BlobReadStream(this, containerName, blobName, versionId);
            }

            var request = WebRequest.Create(authenticator.Sign(AccountUri + containerName + "/" + blobName)) as HttpWebRequest;

            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R"));
            request.Headers.Add("x-ms-version", "2017-11-09");

            if (versionId.HasValue)
            {
                request.Headers.Add("x-ms-snapshot", versionId.ToString());
            }
            authenticator.Sign(request);
            try
            {
                WebResponse response = await request.GetResponseAsync().ConfigureAwait(false);

                return new LengthedStream(response.GetResponseStream(), response.ContentLength);
            }
            catch (WebException webEx)
            {
                if (AzureStorageException.TryParseResponse(webEx, out var azEx) == true)
                {
                    throw azEx;
                }
                else
                {
                    throw;
                }
            }
        }
#endif

#if BLOBSERVICE_COPIES // also in BlobService.cs, whose copy is built (its callers pass a lease id, not a snapshot id)
        /// <summary>
        /// Get blob information.
        /// </summary>
        /// <param name="containerName">Blob container</param>
        /// <param name="blobName">BLOB name</param>
        /// <returns>Blob information</returns>
        public async Task<BlobInfo> GetBlobInfoAsync([NotNull] string containerName, [NotNull] string blobName)
        {
            return await GetBlobInfoAsync(containerName, blobName, null).ConfigureAwait(false);
        }
#endif

#if BLOBSERVICE_COPIES // also in BlobService.cs, whose copy is built (its callers pass a lease id, not a snapshot id)
        /// <summary>
        /// Get blob information.
        /// </summary>
        /// <param name="containerName">Blob container</param>
        /// <param name="blobName">BLOB name</param>
        /// <param name="versionId">Snapshot id (if any)</param>
        /// <returns>Blob information</returns>
        public async Task<BlobInfo> GetBlobInfoAsync([NotNull] string containerName, [NotNull] string blobName, Guid? versionId = null)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + containerName + "/" + blobName)) as HttpWebRequest;

            request.Method = HttpMethod.Head;
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R"));
            request.Headers.Add("x-ms-version", "2017-11-09");

            if (versionId.HasValue)
            {
                request.Headers.Add("x-ms-snapshot", versionId.ToString());
            }
            authenticator.Sign(request);
            try
            {
                using (WebResponse webResponse = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return new BlobInfo(webResponse) { Name = blobName, Container = containerName };
                }
            }
            catch (WebException webEx)
            {
                if (AzureStorageException.TryParseResponse(webEx, out var azEx) == true)
                {
                    throw azEx;
                }
                else
                {
                    throw;
                }
            }
        }
#endif

#if BLOBSERVICE_COPIES // also in BlobService.cs, whose copy is built (its callers pass a lease id, not a snapshot id)
        /// <summary>
        /// Get container information.
        /// </summary>
        /// <param name="containerName">Blob container</param>
        /// <returns>The container information</returns>
        public async Task<BlobContainerInfo> GetBlobContainerInfoAsync([NotNull] string containerName)
        {
            return await GetBlobContainerInfoAsync(containerName, null).ConfigureAwait(false);
        }
#endif

#if BLOBSERVICE_COPIES // also in BlobService.cs, whose copy is built (its callers pass a lease id, not a snapshot id)
        /// <summary>
        /// Get container information.
        /// </summary>
        /// <param name="containerName">Blob container</param>
        /// <param name="versionId">Snapshot id (if any)</param>
        /// <returns>The container information</returns>
        public async Task<BlobContainerInfo> GetBlobContainerInfoAsync([NotNull] string containerName, Guid? versionId = null)
        {
            var request = WebRequest.Create(authenticator.Sign($"{AccountUri}{containerName}?restype=container")) as HttpWebRequest;

            request.Method = HttpMethod.Get;
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R"));
            request.Headers.Add("x-ms-version", "2017-11-09");

            if (versionId.HasValue)
            {
                request.Headers.Add("x-ms-snapshot", versionId.ToString());
            }
            authenticator.Sign(request);
            try
            {
                using (WebResponse webResponse = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return new BlobContainerInfo(webResponse) { Container = containerName };
                }
            }
            catch (WebException webEx)
            {
                if (AzureStorageException.TryParseResponse(webEx, out var azEx) == true)
                {
                    throw azEx;
                }
                else
                {
                    throw;
                }
            }
        }
#endif

#if BLOBSERVICE_COPIES // also in BlobService.cs, whose copy is built (its callers pass a lease id, not a snapshot id)
        /// <summary>
        /// Delete blob.
        /// </summary>
        /// <param name="containerName">Blob container</param>
        /// <param name="blobName">Blob name</param>
        /// <returns>The status code of the response.</returns>
        public async Task<HttpStatusCode> DeleteBlobAsync([NotNull] string containerName, [NotNull] string blobName)
        {
            return await DeleteBlobAsync(containerName, blobName, null).ConfigureAwait(false);
        }
#endif

#if BLOBSERVICE_COPIES // also in BlobService.cs, whose copy is built (its callers pass a lease id, not a snapshot id)
        /// <summary>
        /// Delete blob.
        /// </summary>
        /// <param name="containerName">Blob container</param>
        /// <param name="blobName">Blob name</param>
        /// <param name="versionId">Snapshot id (if any)</param>
        /// <returns>The status code of the response.</returns>
        public async Task<HttpStatusCode> DeleteBlobAsync([NotNull] string containerName, [NotNull] string blobName, Guid? versionId = null)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + containerName + "/" + blobName)) as HttpWebRequest;

            request.Method = HttpMethod.Delete;
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R"));
            request.Headers.Add("x-ms-version", "2017-11-09");

            if (versionId.HasValue)
            {
                request.Headers.Add("x-ms-snapshot", versionId.ToString());
            }
            authenticator.Sign(request);
            try
            {
                using (var webResponse = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)webResponse).StatusCode;
                }
            }
            catch (WebException webEx)
            {
                if (AzureStorageException.TryParseResponse(webEx, out var azEx) == true)
                {
                    throw azEx;
                }
                else
                {
                    throw;
                }
            }
        }
#endif
        #endregion

        /// <summary>
        /// Represents a write-only stream that is used to provide storage for writing
        /// blobs on an incremental basis.
        /// </summary>
        internal class BlobUploadStream : Stream
        {
            // 2 MB
            static readonly int BlockSize = 1024 * 1024 * 2;

            readonly BlobService service;
            readonly string containerName;
            readonly string blobName;
            readonly BlobCreationOptions options;
            readonly MemoryStream buffer = new MemoryStream(BlockSize);
            readonly List<string> blockIds = new List<string>(10);
            bool closed;

            /// <summary>
            /// BlobUploadStream initializer.
            /// </summary>
            /// <param name="service">BlobService object to write blob</param>
            /// <param name="containerName">Name of the container that holds the blob</param>
            /// <param name="blobName">Name of blob to be written</param>
            /// <param name="options">Options for blob creation behavior</param>
            internal BlobUploadStream(BlobService service, string containerName, string blobName, BlobCreationOptions options)
            {
                this.service = service;
                this.containerName = containerName;
                this.blobName = blobName;
                this.options = options;
            }

            /// <summary>
            /// Bool value stating wether we can read from stream or not. 
            /// </summary>
            public override bool CanRead => false;

            /// <summary>
            /// Bool value stating wether we can seek stream or not.
            /// </summary>
            public override bool CanSeek => false;

            /// <summary>
            /// Bool value stating wether we can write to stream or not.
            /// </summary>
            public override bool CanWrite => true;

            /// <summary>
            /// Does nothing; blocks are sent when the buffer is full or the stream is closed.
            /// </summary>
            public override void Flush()
            {
            }

            /// <summary>
            /// Not used. Throws NotSupportedException.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Not used. Throws NotSupportedException.
            /// </summary>
            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Not used. Throws NotSupportedException.
            /// </summary>
            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            ///  Not used. Throws NotSupportedException.
            /// </summary>
            public override long Length => throw new NotSupportedException();

            /// <summary>
            /// Not used. Throws NotSupportedException.
            /// </summary>
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            void FlushBlock()
            {
                if (buffer.Position == 0L)
                {
                    return;
                }

                var size = buffer.Position;

                for (var retries = 2; retries >= 0; retries--)
                {
                    buffer.Position = 0L;

                    var blockId = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

                    try
                    {
                        service.PutBlockAsync(containerName, blobName, buffer, size, options, blockId).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        if (retries == 0)
                        {
                            throw;
                        }
                        continue;
                    }
                    blockIds.Add(blockId);
                    break;
                }
                buffer.Position = 0L;
            }

            /// <summary>
            /// Write to the azure stream.
            /// </summary>
            public override void Write(byte[] src, int offset, int count)
            {
                var bytesCopied = Math.Min((int)(BlockSize - buffer.Position), count);

                buffer.Write(src, offset, bytesCopied);
                if (buffer.Position == BlockSize)
                {
                    FlushBlock();
                    if (bytesCopied < count)
                    {
                        Write(src, offset + bytesCopied, count - bytesCopied);
                    }
                }
            }

            /// <summary>
            /// Dispose of the resources being used by the stream.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                try
                {
                    if (disposing == true && closed == false)
                    {
                        closed = true;
                        FlushBlock();
                        service.PutBlockListAsync(containerName, blobName, options, blockIds.ToArray()).GetAwaiter().GetResult();
                        buffer.Close();
                    }
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
    }
}
