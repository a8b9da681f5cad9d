/*
 * Collects optional settings for a blob copy and writes them as request headers. It sends the
 * access tier unless it is Unknown, the lease id when one is set, and one metadata header per
 * entry with the prefix prepended to the key.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.AzureStorage
{
    public class BlobCopyOptions
    {
        public BlobService.AccessTier AccessTier { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
        public Guid? LeaseId { get; set; }

        internal void ApplyHeaders( System.Net.WebRequest webRequest )
        {
            BlobService.AccessTier tier = AccessTier;
            switch( tier )
            {
                // Unknown means no tier was chosen, so no tier header is sent.
                case BlobService.AccessTier.Unknown:
                    break;
                default:
                    webRequest.Headers.Add( AzureStorageService.HeaderNameBlobAccessTier, AccessTier.ToString() );
                    break;
            }

            if( LeaseId != null )
            {
                // The Guid is written in its default hyphenated form.
                webRequest.Headers.Add( AzureStorageService.HeaderNameLeaseId, LeaseId.ToString() );
            }

            foreach( var pair in Metadata )
            {
                webRequest.Headers.Add( AzureStorageService.HeaderPrefixMeta + pair.Key, pair.Value );
            }
        }
    }
}
