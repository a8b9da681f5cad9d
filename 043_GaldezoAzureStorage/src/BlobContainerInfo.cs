/*
 * Holds the properties of one blob container as reported in response headers; its setters are
 * internal, so only the library fills it in. The WebResponse constructor first resets every
 * property to a default and then parses the headers. These supply the ETag, last-modified time,
 * lease status, state and duration, public access level, immutability and legal-hold flags, and
 * each metadata header as an entry with its prefix removed. ParseHeaders never sets Container, so
 * after that constructor it stays null until assigned separately. ToString renders everything as
 * an aligned, newline-separated listing.
 */
using System;
using System.Net;

namespace Galdezo.AzureStorage
{
    public class BlobContainerInfo
    {
        private string container;
        private string etag
        ;
        private DateTime lastModifiedTime;
        private BlobService.LeaseStatus leaseStatus;
        private BlobService.LeaseState leaseState;
        private BlobService.LeaseDuration leaseDuration;
        private BlobService.BlobPublicAccess blobPublicAccess;
        private bool hasImmutabilityPolicy;
        private bool hasLegalHold;


        public string Container {
            get => container;
            internal set => container = value;
        }

        public string ETag {
            get => etag;
            internal set => etag = value;
        }

        public DateTime LastModifiedTime {
            get => lastModifiedTime;
            internal set => lastModifiedTime = value;
        }

        public BlobService.LeaseStatus LeaseStatus {
            get => leaseStatus;
            internal set => leaseStatus = value;
        }

        public BlobService.LeaseState LeaseState {
            get => leaseState;
            internal set => leaseState = value;
        }

        public BlobService.LeaseDuration LeaseDuration {
            get => leaseDuration;
            internal set => leaseDuration = value;
        }

        public BlobService.BlobPublicAccess BlobPublicAccess {
            get => blobPublicAccess;
            internal set => blobPublicAccess = value;
        }

        public bool HasImmutabilityPolicy {
            get => hasImmutabilityPolicy;
            internal set => hasImmutabilityPolicy = value;
        }

        public bool HasLegalHold {
            get => hasLegalHold;
            internal set => hasLegalHold = value;
        }

        public System.Collections.Generic.Dictionary<string, string> Metadata { get; internal set; } = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Leaves the properties at their C# type defaults rather than Reset's explicit values;
        /// Metadata is still an empty dictionary because of its initializer.
        /// </summary>
        internal BlobContainerInfo() { }
        /// <summary>
        /// Passing false behaves like the parameterless constructor.
        /// </summary>
        internal BlobContainerInfo( bool empty ) { if( empty ) Reset(); }
        internal BlobContainerInfo( WebResponse webResponse )
        {
            Reset();
            ParseHeaders( webResponse );
        }

        /// <summary>
        /// Metadata gets a new dictionary rather than being cleared, so a dictionary obtained
        /// earlier keeps its old entries.
        /// </summary>
        public void Reset()
        {
            Container = null;
            ETag = null;
            LastModifiedTime = DateTime.MinValue;
            LeaseStatus = BlobService.LeaseStatus.Unknown;
            LeaseState = BlobService.LeaseState.Unknown;
            LeaseDuration = BlobService.LeaseDuration.Unknown;
            BlobPublicAccess = BlobService.BlobPublicAccess.None;
            HasImmutabilityPolicy = false;
            HasLegalHold = false;
            Metadata = new System.Collections.Generic.Dictionary<string, string>();
        }


        internal void ParseHeaders( WebResponse webResponse )
        {
            var etag = webResponse.Headers.Get( "ETag" );
            ETag = etag;

            // A missing Last-Modified header makes DateTime.Parse throw, because Get returns null.
            LastModifiedTime = DateTime.Parse( webResponse.Headers.Get( "Last-Modified" ) );
            // Missing lease headers default to "unknown". Parsing ignores case, so a header value
            // such as "locked" matches a member named Locked; a value with no matching member
            // throws ArgumentException.
            LeaseStatus = (BlobService.LeaseStatus)Enum.Parse( typeof( BlobService.LeaseStatus ), webResponse.Headers.Get( "x-ms-lease-status" ) ?? "unknown", true );
            LeaseState = (BlobService.LeaseState)Enum.Parse( typeof( BlobService.LeaseState ), webResponse.Headers.Get( "x-ms-lease-state" ) ?? "unknown", true );
            LeaseDuration = (BlobService.LeaseDuration)Enum.Parse( typeof( BlobService.LeaseDuration ), webResponse.Headers.Get( "x-ms-lease-duration" ) ?? "unknown", true );
            // With no public-access header, the level is None.
            BlobPublicAccess = (BlobService.BlobPublicAccess)Enum.Parse( typeof( BlobService.BlobPublicAccess ), webResponse.Headers.Get( AzureStorageService.HeaderNameBlobPublicAccess ) ?? "None", true );
            // Convert.ToBoolean accepts "true" or "false" in any case; a missing header counts as
            // false.
            HasImmutabilityPolicy = Convert.ToBoolean( webResponse.Headers.Get( AzureStorageService.HeaderNameBlobVersionHasImmutabilityPolicy ) ?? "false" );
            HasLegalHold = Convert.ToBoolean( webResponse.Headers.Get( AzureStorageService.HeaderNameBlobLegalHold ) ?? "false" );

            Metadata = new System.Collections.Generic.Dictionary<string, string>();
            foreach( var key in webResponse.Headers.AllKeys )
            {
                // The key keeps the header name minus the length of the literal "x-ms-meta-", so
                // "x-ms-meta-owner" becomes "owner".
                if( key.StartsWith( AzureStorageService.HeaderPrefixMeta ) )
                {
                    Metadata.Add( key.Substring( "x-ms-meta-".Length ), webResponse.Headers.Get( key ) );
                }
            }
        }


        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder( 500 );
            sb.AppendFormat( "Container:              {0}\n", Container );
            sb.AppendFormat( "ETag:                   {0}\n", ETag );
            sb.AppendFormat( "Last modified:          {0}\n", LastModifiedTime );
            sb.AppendFormat( "Lease status:           {0}\n", LeaseStatus );
            sb.AppendFormat( "Lease state:            {0}\n", LeaseState );
            sb.AppendFormat( "Lease duration:         {0}\n", LeaseDuration );
            sb.AppendFormat( "Blob public access:     {0}\n", BlobPublicAccess );
            sb.AppendFormat( "Has immutability policy:{0}\n", HasImmutabilityPolicy );
            sb.AppendFormat( "Has legal hold:         {0}\n", HasLegalHold );
            // Metadata lines follow the fixed fields, one per entry, formatted as key and value.
            foreach( var pair in Metadata )
            {
                sb.AppendFormat( "{0}: {1}\n", pair.Key, pair.Value );
            }

            return sb.ToString();
        }
    }
}
