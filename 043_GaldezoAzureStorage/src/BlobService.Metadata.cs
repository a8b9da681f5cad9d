using System;
using System.Net;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galdezo;

namespace Galdezo.AzureStorage
{
    public partial class BlobService : IDisposable
    {
        public enum AccessTier { Unknown, Hot, Cool, Archive }
        public enum AuthMethod { None, SharedKey, SharedAccessSignature }
        public enum BlobType { Unknown, BlockBlob, PageBlob, AppendBlob }
        public enum CopyStatus { Unknown, Pending, Success, Aborted, Failed }
        public enum BlobPublicAccess { None, Container, Blob }
        public enum LeaseDuration { Unknown, Infinite, Fixed }
        public enum LeaseState { Unknown, Available, Leased, Expired, Breaking, Broken }
        public enum LeaseStatus { Unknown, Locked, Unlocked }
        public enum RehydratePriority { Standard, High }

#if BLOBSERVICE_COPIES // also in BlobService.Client.cs, whose public copy is built
        internal async Task<Dictionary<string, string>> GetBlobMetadataAsync(string ContainerName, string BlobName)
        {
            return await GetBlobMetadataAsync(ContainerName, BlobName, null).ConfigureAwait(false);
        }
#endif

        private async Task<Dictionary<string, string>> GetBlobMetadataAsync(string ContainerName, string BlobName, Guid? LeaseId = null)
        {
            try
            {
                var Request = WebRequest.Create(authenticator.Sign(AccountUri + ContainerName + "/" + BlobName + "?restype=container&comp=metadata")) as HttpWebRequest;
                Request.Method = "GET";
                Request.ContentLength = 0;
                Request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R"));
                Request.Headers.Add("x-ms-version", "2016-05-31");
                Request.Headers.Add("x-ms-client-request-id", Guid.NewGuid().ToString());
                Request.Headers.Add("x-ms-lease-id", LeaseId.ToString());

                authenticator.Sign(Request);

                using (var Response = await Request.GetResponseAsync().ConfigureAwait(false))
                {
                    var Metadata = new Dictionary<string, string>();
                    foreach (var Key in Response.Headers.AllKeys)
                    {
                        if (Key.StartsWith("x-ms-meta-"))
                            Metadata.Add(Key.Substring(10), Response.Headers.Get(Key));
                    }
                    return Metadata;
                }
            }
            catch (WebException Exception)
            {
                AzureStorageException AzureStorageException;
                if (AzureStorageException.TryParseResponse(Exception, out AzureStorageException))
                    throw AzureStorageException;
                else
                    throw;
            }
        }

#if BLOBSERVICE_COPIES // also in BlobService.Client.cs, whose public copy is built
        internal async Task<HttpStatusCode> SetBlobMetadataAsync(string ContainerName, string BlobName, Dictionary<string, string> Metadata)
        {
            return await SetBlobMetadataAsync(ContainerName, BlobName, null, Metadata).ConfigureAwait(false);
        }
#endif

        private async Task<HttpStatusCode> SetBlobMetadataAsync(string ContainerName, string BlobName, Guid? LeaseId, Dictionary<string, string> Metadata)
        {
            try
            {
                var Request = WebRequest.Create(authenticator.Sign(AccountUri + ContainerName + "/" + BlobName + "?restype=container&comp=metadata")) as HttpWebRequest;
                Request.Method = "PUT";
                Request.ContentLength = 0;
                Request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R"));
                Request.Headers.Add("x-ms-version", "2016-05-31");
                Request.Headers.Add("x-ms-client-request-id", Guid.NewGuid().ToString());
                Request.Headers.Add("x-ms-lease-id",  LeaseId.ToString());

                foreach (var Tag in Metadata)
                    Request.Headers.Add("x-ms-meta-" + Tag.Key, Tag.Value);

                authenticator.Sign(Request);

                using (var Response = await Request.GetResponseAsync().ConfigureAwait(false))
                    return (Response as HttpWebResponse).StatusCode;
            }
            catch (WebException Exception)
            {
                AzureStorageException AzureStorageException;
                if (AzureStorageException.TryParseResponse(Exception, out AzureStorageException))
                    throw AzureStorageException;
                else
                    throw;
            }
        }
    }
}
