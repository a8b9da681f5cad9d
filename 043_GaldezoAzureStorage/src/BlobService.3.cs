/*
 * Sends Azure Blob Storage REST requests through HttpWebRequest to set a blob's metadata, to list
 * a container's blobs page by page, and to upload a blob from a stream. Each request follows the
 * same order: the URL from AccountUri and the uri helper is passed through authenticator.Authorize
 * to form the request address, the date and version headers are added, and then
 * authenticator.Authorize is called on the request itself before it is sent. SetBlobMetadataAsync
 * and the options-based PutBlobAsync return the HTTP status code and turn a WebException into an
 * AzureStorageException when TryParseResponse succeeds. The other PutBlobAsync overloads only pack
 * their arguments into BlobCreationOptions and delegate.
 */
using Galdezo.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Galdezo.AzureStorage
{
    public partial class BlobService : IDisposable
    {
        /// <summary>
        /// Sends a PUT to the set-metadata address with ContentLength 0, because no request body is
        /// ever written here.
        /// </summary>
        public async Task<HttpStatusCode> SetBlobMetadataAsync(string groupName, string blobName)
        {
            HttpWebRequest request;

            request = WebRequest.Create(this.authenticator.Authorize(AccountUri + uri.BlobSetMetadata(groupName, blobName))) as HttpWebRequest;
            request.Method = HttpVerbs.PUT;
            request.ContentLength = 0;

            request.Headers.Add(Apis.MsHeaders.DATE, DateTime.UtcNow.ToString(Apis.Formats.DAY_SHORT));
            request.Headers.Add(Apis.MsHeaders.VERSION, StorageServiceVersion.Latest.Value());

            // Runs only after every header has been added, so the date and version are already on
            // the request when it is authorized.
            this.authenticator.Authorize(request);

            try 
            {
                using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)response).StatusCode;
                }
            }
            catch (WebException ex)
            {
                if (AzureStorageException.TryParseResponse(ex, out AzureStorageException newEx))
                {
                    // The parsed storage error replaces the WebException; when parsing fails, the
                    // original exception propagates unchanged.
                    throw newEx;
                }

                throw;
            }
        }

        /// <summary>
        /// This is an iterator, so nothing is sent until enumeration starts, and each page is
        /// fetched synchronously as the consumer reaches it. For two pages, the first request
        /// carries no marker and ParseBlobList sets nextMarker. The second request appends that
        /// marker, the parser leaves nextMarker null, and the loop ends. A WebException here is not
        /// translated and reaches the consumer as is.
        /// </summary>
        public IEnumerable<BlobInfo> ListBlobs(string groupName, string prefix = null, bool details = false, bool snapshots = false)
        {
            string nextMarker = null;
            string url = null;
            do
            {
                // Construct the URI of the request.
                url = AccountUri + uri.BlobListContainerStart(groupName);
                if (!string.IsNullOrEmpty(prefix))
                {
                    url += uri.BlobListContainerWithPrefix(prefix);
                }

                // Only one include segment is ever appended; when both flags are set, the combined
                // helper is used instead of two separate ones.
                if (details && snapshots)
                {
                    url += uri.BlobIncludeDetailAndSnapshots();
                }
                else if (details)
                {
                    url += uri.BlobIncludeDetail();
                }
                else if (snapshots)
                {
                    url += uri.BlobIncludeSnapshots();
                }

                // nextMarker is null on the first pass, so only follow-up pages carry a marker.
                if (nextMarker != null)
                {
                    url += uri.BlobWithMarker(nextMarker);
                }

                // Set the request URI.
                HttpWebRequest request = WebRequest.Create(this.authenticator.Authorize(url)) as HttpWebRequest;

                // Add the request headers.
                request.Headers.Add(Apis.MsHeaders.DATE, DateTime.UtcNow.ToString(Apis.Formats.DAY_SHORT));
                request.Headers.Add(Apis.MsHeaders.VERSION, StorageServiceVersion.Latest.Value());

                // Create the request.
                this.authenticator.Authorize(request);

                // Execute the request.
                using (WebResponse response = request.GetResponse())
                {
                    // Retrieve the response data.
                    List<BlobInfo> blobs = ParseBlobList(response.GetResponseStream(), ref nextMarker);

                    // The whole page is parsed before any item is yielded, and the response stays
                    // open until the consumer moves past the page's last item or disposes the
                    // enumerator.
                    foreach (BlobInfo info in blobs)
                    {
                        yield return info;
                    }
                }
            } while (nextMarker != null);
        }

        /// <summary>
        /// This overload and the three after it differ only in which optional settings they place
        /// on BlobCreationOptions.
        /// </summary>
        public async Task<HttpStatusCode> PutBlobAsync(string groupName, string blobName, Stream stream, long length, BlobType blobType, AccessTier accessTier)
        {
            BlobCreationOptions blobOptions = new BlobCreationOptions
            {
                BlobType = blobType,
                AccessTier = accessTier
            };

            return await this.PutBlobAsync(groupName, blobName, stream, length, blobOptions).ConfigureAwait(false);
        }

        public async Task<HttpStatusCode> PutBlobAsync(string groupName, string blobName, Stream stream, long length, BlobType blobType)
        {
            BlobCreationOptions blobOptions = new BlobCreationOptions
            {
                BlobType = blobType
            };

            return await this.PutBlobAsync(groupName, blobName, stream, length, blobOptions).ConfigureAwait(false);
        }

        public async Task<HttpStatusCode> PutBlobAsync(string groupName, string blobName, Stream stream, long length, BlobType blobType, AccessTier accessTier, Guid? leaseId)
        {
            BlobCreationOptions blobOptions = new BlobCreationOptions
            {
                BlobType = blobType,
                AccessTier = accessTier,
                LeaseId = leaseId
            };

            return await this.PutBlobAsync(groupName, blobName, stream, length, blobOptions).ConfigureAwait(false);
        }

        public async Task<HttpStatusCode> PutBlobAsync(string groupName, string blobName, Stream stream, long length, BlobType blobType, Guid? leaseId)
        {
            BlobCreationOptions blobOptions = new BlobCreationOptions
            {
                BlobType = blobType,
                LeaseId = leaseId
            };

            return await this.PutBlobAsync(groupName, blobName, stream, length, blobOptions).ConfigureAwait(false);
        }

        /// <summary>
        /// options must not be null, because its headers are applied to the request. ContentLength
        /// is declared up front and write buffering is off, so the body is streamed as it is copied
        /// rather than held in memory. length should equal the number of bytes left in stream from
        /// its current position.
        /// </summary>
        public async Task<HttpStatusCode> PutBlobAsync(string groupName, string blobName, Stream stream, long length, BlobCreationOptions options)
        {
            HttpWebRequest request = WebRequest.Create(this.authenticator.Authorize(AccountUri + uri.BlobCreateOrUpdate(groupName, blobName))) as HttpWebRequest;
            request.AllowWriteStreamBuffering = false;
            request.ContentLength = length;
            request.Method = "PUT";
            request.Headers.Add(Apis.MsHeaders.DATE, DateTime.UtcNow.ToString(Apis.Formats.DAY_SHORT));
            request.Headers.Add(Apis.MsHeaders.VERSION, StorageServiceVersion.Latest.Value());

            // Options headers are added before authorization, like the fixed date and version
            // headers.
            options.ApplyBlobCreationHeaders(request);

            this.authenticator.Authorize(request);

            // The request stream is disposed before the response is requested, which completes the
            // upload body.
            using (Stream requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
            {
                await stream.CopyToAsync(requestStream).ConfigureAwait(false);
            }

            try
            {
                using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)response).StatusCode;
                }
            }
            catch (WebException ex)
            {
                if (AzureStorageException.TryParseResponse(ex, out AzureStorageException newEx))
                {
                    throw newEx;
                }

                throw;
            }
        }
    }
}
