/*
 * Holds the settings for creating a blob and writes them onto a given web request as x-ms-*
 * headers. Callers fill the properties, then pass a request to one of the two internal methods.
 * Those methods only add headers, so calling one twice on the same request adds each value again.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Galdezo.AzureStorage
{
    public class BlobCreationOptions
    {
        public BlobService.BlobType BlobType { get; set; }
        /// <summary>
        /// Unknown means the x-ms-access-tier header is left off.
        /// </summary>
        public BlobService.AccessTier AccessTier { get; set; }

        /// <summary>
        /// Starts empty, so the metadata loops add nothing unless entries are put in. Each entry
        /// becomes a header named x-ms-meta- plus its key, e.g. key "owner" gives
        /// "x-ms-meta-owner".
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        public string ContentType { get; set; }
        public string ContentEncoding { get; set; }
        public string ContentLanguage { get; set; }
        public string ContentMD5 { get; set; }
        public string CacheControl { get; set; }

        /// <summary>
        /// Sent only when set, written in the default Guid text form.
        /// </summary>
        public Guid? LeaseId { get; set; }

        internal void ApplyBlobCreationHeaders(WebRequest Request)
        {
            var Header = Request.Headers;
            // Always sent, even when BlobType is Unknown, in which case the value is the text
            // "Unknown".
            Header.Add("x-ms-blob-type", BlobType.ToString());
            if (AccessTier != BlobService.AccessTier.Unknown) Request.Headers.Add("x-ms-access-tier", AccessTier.ToString());
            // Each string property is sent only when it is neither null nor empty.
            if (!string.IsNullOrEmpty(CacheControl)) Request.Headers.Add("x-ms-blob-cache-control", CacheControl);
            if (!string.IsNullOrEmpty(ContentType)) Request.Headers.Add("x-ms-blob-content-type", ContentType);
            if (!string.IsNullOrEmpty(ContentEncoding)) Request.Headers.Add("x-ms-blob-content-encoding", ContentEncoding);
            if (!string.IsNullOrEmpty(ContentLanguage)) Request.Headers.Add("x-ms-blob-content-language", ContentLanguage);
            if (!string.IsNullOrEmpty(ContentMD5)) Request.Headers.Add("x-ms-blob-content-md5", ContentMD5);
            if (LeaseId != null) Request.Headers.Add("x-ms-lease-id", LeaseId.ToString());

            foreach (var Tag in Metadata)
                Request.Headers.Add("x-ms-meta-" + Tag.Key, Tag.Value);
        }

        /// <summary>
        /// Adds the same optional content, lease and metadata headers as ApplyBlobCreationHeaders
        /// but never adds x-ms-access-tier.
        /// </summary>
        internal void ApplyBlobPropertyHeaders(WebRequest Request)
        {
            var Header = Request.Headers;
            Header.Add("x-ms-blob-type", AccessTier.ToString());
            if (!string.IsNullOrEmpty(CacheControl)) Request.Headers.Add("x-ms-blob-cache-control", CacheControl);
            if (!string.IsNullOrEmpty(ContentType)) Request.Headers.Add("x-ms-blob-content-type", ContentType);
            if (!string.IsNullOrEmpty(ContentEncoding)) Request.Headers.Add("x-ms-blob-content-encoding", ContentEncoding);
            if (!string.IsNullOrEmpty(ContentLanguage)) Request.Headers.Add("x-ms-blob-content-language", ContentLanguage);
            if (!string.IsNullOrEmpty(ContentMD5)) Request.Headers.Add("x-ms-blob-content-md5", ContentMD5);
            if (LeaseId != null) Request.Headers.Add("x-ms-lease-id", LeaseId.ToString());

            foreach (var Tag in Metadata)
                Request.Headers.Add("x-ms-meta-" + Tag.Key, Tag.Value);
        }
    }
}
