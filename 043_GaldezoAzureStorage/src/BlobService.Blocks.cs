/*
 * Uploads, copies and re-tiers blobs through raw signed HttpWebRequest calls to the storage REST
 * endpoint. PutBlobAsync is the public upload entry point: small payloads go up in one request,
 * and larger ones are split into blocks. Each block is sent with PutBlockAsync, and
 * PutBlockListAsync then commits them in order. Every method builds a signed URL, adds headers,
 * signs the finished request last and sends it. Any WebException the service can explain is
 * rethrown as an AzureStorageException, and any other is rethrown unchanged.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Galdezo.Common;

namespace Galdezo.AzureStorage
{
    public partial class BlobService : IDisposable
    {
        private async Task<HttpStatusCode> PutBlockAsync(string containerName, string blobName, Stream inputStream, long length, BlobCreationOptions options, string blockId)
        {
            HttpWebRequest Request = WebRequest.Create(authenticator.Sign(AccountUri + containerName + "/" + blobName + "?comp=block&blockid=" + Uri.EscapeDataString(blockId))) as HttpWebRequest;
            // With buffering off the body is streamed straight to the socket, so ContentLength
            // must be set before the request stream is opened and must match the bytes written.
            Request.AllowWriteStreamBuffering = false;
            Request.ContentLength = length;
            Request.Method = "PUT";

            Request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            Request.Headers.Add("x-ms-blob-type", "BlockBlob");

            // Sign runs only after every header is in place, so whatever it derives from the
            // request sees the final header set.
            options.ApplyBlobCreationHeaders(Request);
            authenticator.Sign((WebRequest)Request);

            using (Stream requestStream = await Request.GetRequestStreamAsync().ConfigureAwait(false))
            {
                // The helper is given length, so the stream is read only as far as this block and
                // the next block starts where this one ended.
                await inputStream.CopyChunkToAsync(requestStream, length).ConfigureAwait(false);
            }

            try
            {
                using (System.Net.WebResponse response = await Request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)response).StatusCode;
                }
            }
            catch (WebException e)
            {
                AzureStorageException ase;

                if (AzureStorageException.TryParseResponse(e, out ase))
                    throw ase;
                else
                    throw;
            }
        }

        private async Task<HttpStatusCode> PutBlockListAsync(string containerName, string blobName, BlobCreationOptions options, string[] blockIds)
        {
            HttpWebRequest Request = WebRequest.Create(authenticator.Sign(AccountUri + containerName + "/" + blobName + "?comp=blocklist")) as HttpWebRequest;
            StringBuilder xml = new StringBuilder();

            xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.Append("<BlockList>");

            // The order of ids here fixes the order of the blocks in the committed blob.
            // Uncommitted tells the service to look the ids up only among blocks uploaded but not
            // yet committed.
            foreach (var it in blockIds)
            {
                xml.Append("<Uncommitted>");
                xml.Append(it);
                xml.Append("</Uncommitted>");
            }
            xml.Append("</BlockList>");

            // ContentLength uses the UTF-8 byte count rather than the character count, so it stays
            // correct for any non-ASCII content.
            byte[] bytes = Encoding.UTF8.GetBytes(xml.ToString());

            Request.ContentLength = bytes.Length;

            Request.Method = "PUT";
            Request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            Request.Headers.Add("x-ms-blob-content-type", "application/binary");

            // The blob's property headers are sent with the commit, where they take effect on the
            // finished blob.
            options.ApplyBlobPropertyHeaders(Request);
            authenticator.Sign((WebRequest)Request);

            using (Stream io = await Request.GetRequestStreamAsync().ConfigureAwait(false))
            {
                await io.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }

            try
            {
                using (System.Net.WebResponse response = await Request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)response).StatusCode;
                }
            }
            catch (WebException e)
            {
                AzureStorageException ase;

                if (AzureStorageException.TryParseResponse(e, out ase))
                    throw ase;
                else
                    throw;
            }
        }

        public async Task<HttpStatusCode> PutBlobAsync(string containerName, string blobName, Stream inputStream, long length, BlobCreationOptions options)
        {
            if (length <= SingleBlockMaxSize)
            {
                return await PutBlobFromStreamAsync(containerName, blobName, inputStream, length, options).ConfigureAwait(false);
            }
            else
            {
                long remainingBytes = length;
                // This is a ceiling division. With a block size of 4 and a length of 10, 10/4
                // gives 2, and the remainder of 2 adds a third block. The blocks are then sized 4,
                // 4 and 2.
                long blockCount = length / BlockSize;

                if ((length % BlockSize) != 0)
                    blockCount++;

                var blockList = new string[blockCount];

                for (int i = 0; i < blockCount; i++)
                {
                    // A GUID is always 16 bytes, so every id encodes to 24 Base64 characters and
                    // all ids for one blob have equal length. Base64 characters need no escaping
                    // in the XML body, but they are escaped in the block URL.
                    blockList[i] = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                    // Blocks are uploaded one after another from the same stream, which must be
                    // positioned at the start of the data. The int cast runs only when the
                    // remainder is at most BlockSize.
                    await PutBlockAsync(containerName, blobName, inputStream, (remainingBytes > BlockSize) ? BlockSize : (int)remainingBytes, options, blockList[i]).ConfigureAwait(false);
                    // On the last pass this can drop below zero, but the loop ends by count, so
                    // the negative value is never used.
                    remainingBytes -= BlockSize;
                }

                return await PutBlockListAsync(containerName, blobName, options, blockList).ConfigureAwait(false);
            }
        }

        public async Task<HttpStatusCode> CopyBlobAsync(string containerName, string source, string destination, BlobCopyOptions options)
        {
            HttpWebRequest Request = WebRequest.Create(authenticator.Sign(AccountUri + containerName + "/" + destination)) as HttpWebRequest;

            Request.Method = "PUT";
            Request.Headers.Add("X-MS-Date", DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            // This requests a synchronous copy, so the response arrives only after the copy has
            // finished.
            Request.Headers.Add("x-ms-requires-sync", "true");
            // The source address is signed as well, so the service can read it under the same
            // credentials.
            Request.Headers.Add("x-ms-copy-source", authenticator.Sign(source));
            // The copy has no body, so no request stream is opened and GetResponseAsync sends the
            // request.
            Request.ContentLength = 0;

            options.ApplyHeaders(Request);
            authenticator.Sign((WebRequest)Request);

            try
            {
                using (System.Net.WebResponse response = await Request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)response).StatusCode;
                }
            }
            catch (WebException e)
            {
                AzureStorageException ase;

                if (AzureStorageException.TryParseResponse(e, out ase))
                    throw ase;
                else
                    throw;
            }
        }

        public async Task<HttpStatusCode> SetBlobTierAsync(string containerName, string blobName, AccessTier accessTier)
        {
            // Standard is the default rehydrate priority when none is given.
            return await SetBlobTierAsync(containerName, blobName, accessTier, RehydratePriority.Standard).ConfigureAwait(false);
        }

        public async Task<HttpStatusCode> SetBlobTierAsync(string containerName, string blobName, AccessTier accessTier, RehydratePriority priority)
        {
            HttpWebRequest Request = WebRequest.Create(authenticator.Sign(AccountUri + containerName + "/" + blobName + "?comp=tier")) as HttpWebRequest;

            Request.Method = "PUT";
            Request.ContentLength = 0;
            Request.Headers.Add("X-MS-Date", DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            Request.Headers.Add("x-ms-version", StorageVersions.Version20180328);
            // Enum names are sent as-is, so member names must equal the values the service
            // expects.
            Request.Headers.Add("x-ms-access-tier", accessTier.ToString());
            Request.Headers.Add("x-ms-rehydrate-priority", priority.ToString());

            authenticator.Sign((WebRequest)Request);

            try
            {
                using (System.Net.WebResponse response = await Request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)response).StatusCode;
                }
            }
            catch (WebException e)
            {
                AzureStorageException ase;

                if (AzureStorageException.TryParseResponse(e, out ase))
                    throw ase;
                else
                    throw;
            }
        }
    }
}
