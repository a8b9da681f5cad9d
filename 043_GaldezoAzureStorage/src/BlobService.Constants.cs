using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Galdezo.Common;

namespace Galdezo.AzureStorage
{
    public partial class BlobService : IDisposable
    {
        // Connection string members: DefaultEndpointsProtocol=https;AccountName=x;AccountKey=y;EndpointSuffix=core.windows.net
        private const string ParamProtocol = "DefaultEndpointsProtocol";
        private const string ParamAccount = "AccountName";
        private const string ParamKey = "AccountKey";
        private const string ParamEndpointSuffix = "EndpointSuffix";
        private const string ProtocolSeperator = "://";
        private const string DefaultProtocol = "https://";
        private const string Suffix = ".blob.";
        private const string DefaultEndpoint = "core.windows.net";

        /// <summary>
        /// Format of the x-ms-date header (RFC 1123).
        /// </summary>
        internal const string DatesAreInvariant = "R";

        /// <summary>
        /// The storage service version the requests are written for (x-ms-version).
        /// </summary>
        internal const string CurrentVersion = "2017-11-09";

        /// <summary>
        /// Uploads a blob in a single request.
        /// </summary>
        private async Task<HttpStatusCode> PutBlobFromStreamAsync(string containerName, string blobName, Stream inputStream, long length, BlobCreationOptions options)
        {
            var request = WebRequest.Create(authenticator.Sign(AccountUri + containerName + "/" + blobName)) as HttpWebRequest;
            request.AllowWriteStreamBuffering = false;
            request.ContentLength = length;
            request.Method = "PUT";
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString(DatesAreInvariant, System.Globalization.CultureInfo.InvariantCulture));
            request.Headers.Add("x-ms-version", CurrentVersion);

            options.ApplyBlobCreationHeaders(request);
            authenticator.Sign((WebRequest)request);

            using (Stream requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
            {
                await inputStream.CopyChunkToAsync(requestStream, length).ConfigureAwait(false);
            }

            try
            {
                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)response).StatusCode;
                }
            }
            catch (WebException e)
            {
                if (AzureStorageException.TryParseResponse(e, out var ase))
                    throw ase;
                throw;
            }
        }
    }

    /// <summary>
    /// Names of the storage service's headers.
    /// </summary>
    internal static class AzureStorageService
    {
        internal const string HeaderNameErrorCode = "x-ms-error-code";
        internal const string HeaderNameLeaseId = "x-ms-lease-id";
        internal const string HeaderNameBlobAccessTier = "x-ms-access-tier";
        internal const string HeaderNameBlobPublicAccess = "x-ms-blob-public-access";
        internal const string HeaderNameBlobVersionHasImmutabilityPolicy = "x-ms-has-immutability-policy";
        internal const string HeaderNameBlobLegalHold = "x-ms-has-legal-hold";
        internal const string HeaderPrefixMeta = "x-ms-meta-";
    }

    /// <summary>
    /// Storage service versions named by the requests that need them.
    /// </summary>
    internal static class StorageVersions
    {
        internal const string Version20180328 = "2018-03-28";
    }

    internal static class Constants
    {
        /// <summary>
        /// Names of the blob property headers.
        /// </summary>
        internal static class HeaderConstants
        {
            internal const string BlobType = "x-ms-blob-type";
            internal const string CreationTimeHeader = "x-ms-creation-time";
            internal const string LastModifiedHeader = "Last-Modified";
            internal const string ETagHeader = "ETag";
            internal const string ContentLengthHeader = "Content-Length";
            internal const string ContentTypeHeader = "Content-Type";
            internal const string ContentLanguageHeader = "Content-Language";
            internal const string ContentMD5Header = "Content-MD5";
            internal const string CacheControl = "Cache-Control";
            internal const string SequenceNumber = "x-ms-blob-sequence-number";
            internal const string LeaseStatus = "x-ms-lease-status";
            internal const string LeaseState = "x-ms-lease-state";
            internal const string LeaseDuration = "x-ms-lease-duration";
            internal const string CopyIdHeader = "x-ms-copy-id";
            internal const string CopyStatusHeader = "x-ms-copy-status";
            internal const string CopySourceHeader = "x-ms-copy-source";
            internal const string CopyProgressHeader = "x-ms-copy-progress";
            internal const string CopyCompletionTime = "x-ms-copy-completion-time";
            internal const string CopyStatusDescriptionHeader = "x-ms-copy-status-description";
            internal const string ServerEncrypted = "x-ms-server-encrypted";
            internal const string MetadataPrefix = "x-ms-meta-";
        }
    }
}
