using System;
using System.Xml;
using System.Text;
using System.Net;
using System.Collections.Generic;
using static Galdezo.AzureStorage.BlobService;

namespace Galdezo.AzureStorage
{
    /// <summary>
    /// Provides blob information.
    /// </summary>
    public class BlobInfo
    {
        /// <summary>
        /// Gets the name of the container.
        /// </summary>
        /// <value>
        /// The container name.
        /// </value>
        public string Container { get; internal set; }
        /// <summary>
        /// Gets the name of the blob.
        /// </summary>
        /// <value>
        /// The blob name.
        /// </value>
        public string Name { get; internal set; }
        /// <summary>
        /// Gets the type of the blob.
        /// </summary>
        /// <value>
        /// The blob type.
        /// </value>
        public BlobType BlobType { get; internal set; }
        /// <summary>
        /// Gets a value showing whether the blob was deleted.
        /// </summary>
        /// <value>
        /// <c>true</c> if deleted; otherwise, <c>false</c>.
        /// </value>
        public bool Deleted { get; internal set; }
        /// <summary>
        /// Gets the snapshot time of the blob
        /// </summary>
        /// <value>
        /// The snapshot time.
        /// </value>
        public DateTime? Snapshot { get; internal set; }
        /// <summary>
        /// Gets the creation time of the blob.
        /// </summary>
        /// <value>
        /// The creation time.
        /// </value>
        public DateTime CreationTime { get; internal set; }
        /// <summary>
        /// Gets the last modification time of the blob.
        /// </summary>
        /// <value>
        /// The last modification time.
        /// </value>
        public DateTime LastModifiedTime { get; internal set; }
        /// <summary>
        /// Gets the value of the ETag of the blob.
        /// </summary>
        /// <value>
        /// The E tag.
        /// </value>
        public string ETag { get; internal set; }
        /// <summary>
        /// Gets the number of bytes in the blob.
        /// </summary>
        /// <value>
        /// The number of bytes.
        /// </value>
        public long ContentLength { get; internal set; }
        /// <summary>
        /// Gets the content type of the blob.
        /// </summary>
        /// <value>
        /// The MIME type of the blob.
        /// </value>
        public string ContentType { get; internal set; }
        /// <summary>
        /// Gets the content encoding of the blob.
        /// </summary>
        /// <value>
        /// The encoding of the blob's data.
        /// </value>
        public string ContentEncoding { get; internal set; }
        /// <summary>
        /// Gets the content language of the blob.
        /// </summary>
        /// <value>
        /// The content language of the blob's data.
        /// </value>
        public string ContentLanguage { get; internal set; }
        /// <summary>
        /// Gets the MD5 checksum of the blob.
        /// </summary>
        /// <value>
        /// The MD5 checksum of the blob.
        /// </value>
        public string ContentMD5 { get; internal set; }
        /// <summary>
        /// Gets the cache control of the blob.
        /// </summary>
        /// <value>
        /// The cache control directive of the blob.
        /// </value>
        public string CacheControl { get; internal set; }
        /// <summary>
        /// Gets the blob sequence number.
        /// </summary>
        /// <value>
        /// The sequence number.
        /// </value>
        public string BlobSequenceNumber { get; internal set; }
        /// <summary>
        /// Gets the access tier.
        /// </summary>
        /// <value>
        /// The access tier.
        /// </value>
        public AccessTier AccessTier { get; internal set; }
        /// <summary>
        /// Gets the lease status.
        /// </summary>
        /// <value>
        /// The lease status.
        /// </value>
        public LeaseStatus LeaseStatus { get; internal set; }
        /// <summary>
        /// Gets the lease state.
        /// </summary>
        /// <value>
        /// The lease state.
        /// </value>
        public LeaseState LeaseState { get; internal set; }
        /// <summary>
        /// Gets the duration of the lease.
        /// </summary>
        /// <value>
        /// The duration of the lease.
        /// </value>
        public LeaseDuration LeaseDuration { get; internal set; }
        /// <summary>
        /// Gets the copy ID of the blob.
        /// </summary>
        /// <value>
        /// The copy ID.
        /// </value>
        public string CopyId { get; internal set; }
        /// <summary>
        /// Gets the status of the blob copy process.
        /// </summary>
        /// <value>
        /// The copy status.
        /// </value>
        public CopyStatus CopyStatus { get; internal set; }
        /// <summary>
        /// Gets the source of the blob containing the copied bytes.
        /// </summary>
        /// <value>
        /// The source blob.
        /// </value>
        public string CopySource { get; internal set; }
        /// <summary>
        /// Gets a description of the copy progress of the blob.
        /// </summary>
        /// <value>
        /// The copy progress.
        /// </value>
        public string CopyProgress { get; internal set; }
        /// <summary>
        /// Gets the time that the blob finished copying.
        /// </summary>
        /// <value>
        /// The copy completion time.
        /// </value>
        public DateTime? CopyCompletionTime { get; internal set; }
        /// <summary>
        /// Gets a description of the copy status of the blob.
        /// </summary>
        /// <value>
        /// The copy status description.
        /// </value>
        public string CopyStatusDescription { get; internal set; }
        /// <summary>
        /// Gets a value indicating whether the blob is server encrypted.
        /// </summary>
        /// <value>
        /// <c>true</c> if server encrypted; otherwise, <c>false</c>.
        /// </value>
        public bool ServerEncrypted { get; internal set; }
        /// <summary>
        /// Gets a value whether the blob is the result of an incremental copy operation.
        /// </summary>
        /// <value>
        /// <c>true</c> if incrementally copied; otherwise, <c>false</c>.
        /// </value>
        public bool IncrementalCopy { get; internal set; }
        /// <summary>
        /// Returns true if the service has not yet scanned all blobs to ensure proper enforcement of blob access tier.
        /// </summary>
        /// <value>
        /// <c>true</c> if [access tier inferred]; otherwise, <c>false</c>.
        /// </value>
        public bool AccessTierInferred { get; internal set; }
        /// <summary>
        /// Gets the last time that the blob access tier was changed.
        /// </summary>
        /// <value>
        /// The access change time.
        /// </value>
        public DateTime? AccessTierChangeTime { get; internal set; }
        /// <summary>
        /// Gets the time that the blob was deleted. This field only appears on list of blobs.
        /// </summary>
        /// <value>
        /// The deleted time.
        /// </value>
        public DateTime? DeletedTime { get; internal set; }
        /// <summary>
        /// Gets the number of days remaining until the blob is permanently deleted. This value is only returned when IncludeDeleted is specified and blob has entered soft deleted state. This field only appears on list of blobs.
        /// </summary>
        /// <value>
        /// The remaining retention days.
        /// </value>
        public string RemainingRetentionDays { get; internal set; }
        /// <summary>
        /// Gets the value of the specified metadata associated with a blob.
        /// </summary>
        /// <value>
        /// The metadata.
        /// </value>
        public Dictionary<string, string> Metadata { get; internal set; } = new Dictionary<string, string>();

        /// <summary>
        /// The virtual directory of the blob in a listing, ending with '/'.
        /// </summary>
        public string Prefix { get; internal set; }

        /// <summary>
        /// Container, prefix and name of the blob in a listing.
        /// </summary>
        public string Path { get; internal set; }

        /// <summary>
        /// Initializes a new clean instance of the <see cref="BlobInfo"/> class.
        /// </summary>
        internal BlobInfo() { }
        /// <summary>
        /// Initializes a new clean instance of the <see cref="BlobInfo"/> class.
        /// </summary>
        /// <param name="clear">If set to <c>true</c>, all blob properties are reset.</param>
        internal BlobInfo(bool clear)
        {
            if (clear)
                Reset();
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="BlobInfo"/> class from the
        /// specified <see cref="WebResponse"/>.
        /// </summary>
        /// <param name="response">The response.</param>
        internal BlobInfo(WebResponse response)
        {
            Reset();
            ReadFromHeaders(response);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="BlobInfo"/> class from the
        /// specified <see cref="XmlReader"/>.
        /// </summary>
        /// <param name="reader">The reader.</param>
        internal BlobInfo(XmlReader reader)
        {
            Reset();
            ReadFromXml(reader);
        }

        /// <summary>
        /// Resets all blob properties.
        /// </summary>
        public void Reset()
        {
            Container = null;
            Name = null;
            BlobType = BlobType.Unknown;
            Deleted = false;
            Snapshot = null;
            CreationTime = DateTime.MinValue;
            LastModifiedTime = DateTime.MinValue;
            ETag = null;
            ContentLength = 0;
            ContentType = null;
            ContentEncoding = null;
            ContentLanguage = null;
            ContentMD5 = null;
            CacheControl = null;
            BlobSequenceNumber = null;
            AccessTier = AccessTier.Unknown;
            LeaseStatus = LeaseStatus.Unknown;
            LeaseState = LeaseState.Unknown;
            LeaseDuration = LeaseDuration.Unknown;
            CopyId = null;
            CopyStatus = CopyStatus.Unknown;
            CopySource = null;
            CopyProgress = null;
            CopyCompletionTime = null;
            CopyStatusDescription = null;
            ServerEncrypted = false;
            IncrementalCopy = false;
            AccessTierInferred = false;
            AccessTierChangeTime = null;
            DeletedTime = null;
            RemainingRetentionDays = null;
            Metadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// Deserializes the blob information from a response.
        /// </summary>
        /// <param name="response">The response.</param>
        internal void ReadFromHeaders(WebResponse response)
        {
            BlobType blobType = (BlobType)Enum.Parse(typeof(BlobType), response.Headers.Get(Constants.HeaderConstants.BlobType), true);
            BlobType = blobType;
            CreationTime = DateTime.Parse(response.Headers.Get(Constants.HeaderConstants.CreationTimeHeader));
            LastModifiedTime = DateTime.Parse(response.Headers.Get(Constants.HeaderConstants.LastModifiedHeader));
            ETag = response.Headers.Get(Constants.HeaderConstants.ETagHeader);
            ContentLength = Convert.ToInt64(response.Headers.Get(Constants.HeaderConstants.ContentLengthHeader));
            ContentType = response.Headers.Get(Constants.HeaderConstants.ContentTypeHeader);
            ContentEncoding = response.Headers.Get("Content-Encoding");
            ContentLanguage = response.Headers.Get(Constants.HeaderConstants.ContentLanguageHeader);
            ContentMD5 = response.Headers.Get(Constants.HeaderConstants.ContentMD5Header);
            CacheControl = response.Headers.Get(Constants.HeaderConstants.CacheControl);
            BlobSequenceNumber = response.Headers.Get(Constants.HeaderConstants.SequenceNumber);
            LeaseStatus = (LeaseStatus)Enum.Parse(typeof(LeaseStatus), response.Headers.Get(Constants.HeaderConstants.LeaseStatus) ?? "Unknown", true);
            LeaseState = (LeaseState)Enum.Parse(typeof(LeaseState), response.Headers.Get(Constants.HeaderConstants.LeaseState) ?? "Unknown", true);
            LeaseDuration = (LeaseDuration)Enum.Parse(typeof(LeaseDuration), response.Headers.Get(Constants.HeaderConstants.LeaseDuration) ?? "Unknown", true);
            CopyId = response.Headers.Get(Constants.HeaderConstants.CopyIdHeader);
            CopyStatus = (CopyStatus)Enum.Parse(typeof(CopyStatus), response.Headers.Get(Constants.HeaderConstants.CopyStatusHeader) ?? "Unknown", true);
            CopySource = response.Headers.Get(Constants.HeaderConstants.CopySourceHeader);
            CopyProgress = response.Headers.Get(Constants.HeaderConstants.CopyProgressHeader);
            if (!string.IsNullOrEmpty(response.Headers.Get(Constants.HeaderConstants.CopyCompletionTime)))
                CopyCompletionTime = DateTime.Parse(response.Headers.Get(Constants.HeaderConstants.CopyCompletionTime));
            CopyStatusDescription = response.Headers.Get(Constants.HeaderConstants.CopyStatusDescriptionHeader);
            ServerEncrypted = Convert.ToBoolean(response.Headers.Get(Constants.HeaderConstants.ServerEncrypted));

            Metadata = new Dictionary<string, string>();
            foreach (string key in response.Headers.AllKeys)
                if (key.StartsWith(Constants.HeaderConstants.MetadataPrefix))
                    Metadata.Add(key.Substring(10), response.Headers.Get(key));
        }

        /// <summary>
        /// Deserializes the blob information from an XML reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        internal void ReadFromXml(XmlReader reader)
        {
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    // <Name>name</Name>
                    case "Name":
                        Name = reader.ReadElementContentAsString("Name", "");
                        break;
                    // <Deleted>true</Deleted>
                    case "Deleted":
                        Deleted = Convert.ToBoolean(reader.ReadElementContentAsString("Deleted", ""));
                        break;
                    // <Snapshot>2009-09-14T18:47:52.4169752Z</Snapshot>
                    case "Snapshot":
                        Snapshot = DateTime.Parse(reader.ReadElementContentAsString("Snapshot", ""));
                        break;
                    // <Properties>
                    case "Properties":
                        // Consume <Properties> node
                        reader.ReadStartElement("Properties");
                        // Empty element?
                        if (reader.IsEmptyElement)
                            break;
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                // <Creation-Time>Mon, 14 Sep 2009 18:47:52 GMT</Creation-Time>
                                case "Creation-Time":
                                    CreationTime = DateTime.Parse(reader.ReadElementContentAsString("Creation-Time", ""));
                                    break;
                                // <Last-Modified>Mon, 14 Sep 2009 18:47:52 GMT</Last-Modified>
                                case "Last-Modified":
                                    LastModifiedTime = DateTime.Parse(reader.ReadElementContentAsString("Last-Modified", ""));
                                    break;
                                // <Etag>"0x8CD7E02B48BE650"</Etag>
                                case "Etag":
                                    ETag = reader.ReadElementContentAsString("Etag", "");
                                    break;
                                // <Content-Length>614</Content-Length>
                                case "Content-Length":
                                    ContentLength = Convert.ToInt64(reader.ReadElementContentAsString("Content-Length", ""));
                                    break;
                                // <Content-Type>video/quicktime</Content-Type>
                                case "Content-Type":
                                    ContentType = reader.ReadElementContentAsString("Content-Type", "");
                                    break;
                                // <Content-Encoding />
                                case "Content-Encoding":
                                    ContentEncoding = reader.ReadElementContentAsString("Content-Encoding", "");
                                    break;
                                // <Content-Language />
                                case "Content-Language":
                                    ContentLanguage = reader.ReadElementContentAsString("Content-Language", "");
                                    break;
                                // <Content-MD5>6Bb7rrFlCgBiaXK3ATgR2w==</Content-MD5>
                                case "Content-MD5":
                                    ContentMD5 = reader.ReadElementContentAsString("Content-MD5", "");
                                    break;
                                // <Cache-Control />
                                case "Cache-Control":
                                    CacheControl = reader.ReadElementContentAsString("Cache-Control", "");
                                    break;
                                // <x-ms-blob-sequence-number>0</x-ms-blob-sequence-number>
                                case "x-ms-blob-sequence-number":
                                    BlobSequenceNumber = reader.ReadElementContentAsString("x-ms-blob-sequence-number", "");
                                    break;
                                // <BlobType>BlockBlob</BlobType>
                                case "BlobType":
                                    BlobType = (BlobType)Enum.Parse(typeof(BlobType), reader.ReadElementContentAsString("BlobType", ""), true);
                                    break;
                                // <AccessTier>Hot</AccessTier>
                                case "AccessTier":
                                    AccessTier = (AccessTier)Enum.Parse(typeof(AccessTier), reader.ReadElementContentAsString("AccessTier", ""), true);
                                    break;
                                // <LeaseStatus>unlocked</LeaseStatus>
                                case "LeaseStatus":
                                    LeaseStatus = (LeaseStatus)Enum.Parse(typeof(LeaseStatus), reader.ReadElementContentAsString("LeaseStatus", ""), true);
                                    break;
                                // <LeaseState>available</LeaseState>
                                case "LeaseState":
                                    LeaseState = (LeaseState)Enum.Parse(typeof(LeaseState), reader.ReadElementContentAsString("LeaseState", ""), true);
                                    break;
                                // <LeaseDuration>infinite</LeaseDuration>
                                case "LeaseDuration":
                                    LeaseDuration = (LeaseDuration)Enum.Parse(typeof(LeaseDuration), reader.ReadElementContentAsString("LeaseDuration", ""), true);
                                    break;
                                // <CopyId />
                                case "CopyId":
                                    CopyId = reader.ReadElementContentAsString("CopyId", "");
                                    break;
                                // <CopyStatus>success</CopyStatus>
                                case "CopyStatus":
                                    CopyStatus = (CopyStatus)Enum.Parse(typeof(CopyStatus), reader.ReadElementContentAsString("CopyStatus", ""), true);
                                    break;
                                // <CopySource />
                                case "CopySource":
                                    CopySource = reader.ReadElementContentAsString("CopySource", "");
                                    break;
                                // <CopyProgress />
                                case "CopyProgress":
                                    CopyProgress = reader.ReadElementContentAsString("CopyProgress", "");
                                    break;
                                // <CopyCompletionTime />
                                case "CopyCompletionTime":
                                    CopyCompletionTime = DateTime.Parse(reader.ReadElementContentAsString("CopyCompletionTime", ""));
                                    break;
                                // <CopyStatusDescription />
                                case "CopyStatusDescription":
                                    CopyStatusDescription = reader.ReadElementContentAsString("CopyStatusDescription", "");
                                    break;
                                // <ServerEncrypted>true</ServerEncrypted>
                                case "ServerEncrypted":
                                    ServerEncrypted = Convert.ToBoolean(reader.ReadElementContentAsString("ServerEncrypted", ""));
                                    break;
                                // <IncrementalCopy />
                                case "IncrementalCopy":
                                    IncrementalCopy = Convert.ToBoolean(reader.ReadElementContentAsString("IncrementalCopy", ""));
                                    break;
                                // <AccessTierInferred>true</AccessTierInferred>
                                case "AccessTierInferred":
                                    AccessTierInferred = Convert.ToBoolean(reader.ReadElementContentAsString("AccessTierInferred", ""));
                                    break;
                                // <AccessTierChangeTime>2015-10-13T19:15:00.6285492Z</AccessTierChangeTime>
                                case "AccessTierChangeTime":
                                    AccessTierChangeTime = DateTime.Parse(reader.ReadElementContentAsString("AccessTierChangeTime", ""));
                                    break;
                                // <DeletedTime />
                                case "DeletedTime":
                                    DeletedTime = DateTime.Parse(reader.ReadElementContentAsString("DeletedTime", ""));
                                    break;
                                // <RemainingRetentionDays />
                                case "RemainingRetentionDays":
                                    RemainingRetentionDays = reader.ReadElementContentAsString("RemainingRetentionDays", "");
                                    break;
                                default:
                                    reader.Skip();
                                    break;
                            }
                        }
                        // Consume </Properties> node
                        reader.ReadEndElement();
                        break;
                    // <Metadata>
                    case "Metadata":
                        bool empty = reader.IsEmptyElement;
                        reader.ReadStartElement("Metadata");
                        if (empty)
                            break;
                        while (reader.MoveToContent() == XmlNodeType.Element)
                            Metadata.Add(reader.Name, reader.ReadElementContentAsString(reader.Name, ""));
                        reader.ReadEndElement();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns a <see cref="string"/> containing relevant information about the blob.
        /// </summary>
        /// <returns>A <see cref="string"/> containing relevant information about the blob.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(500);
            sb.AppendFormat("Container: {0}\r\n", Container);
            sb.AppendFormat("Name: {0}\r\n", Name);
            sb.AppendFormat("BlobType: {0}\r\n", BlobType);
            sb.AppendFormat("Deleted: {0}\r\n", Deleted);
            sb.AppendFormat("Snapshot: {0}\r\n", Snapshot);
            sb.AppendFormat("CreationTime: {0}\r\n", CreationTime);
            sb.AppendFormat("LastModifiedTime: {0}\r\n", LastModifiedTime);
            sb.AppendFormat("ETag: {0}\r\n", ETag);
            sb.AppendFormat("ContentLength: {0}\r\n", ContentLength);
            sb.AppendFormat("ContentType: {0}\r\n", ContentType);
            sb.AppendFormat("ContentEncoding: {0}\r\n", ContentEncoding);
            sb.AppendFormat("ContentLanguage: {0}\r\n", ContentLanguage);
            sb.AppendFormat("ContentMD5: {0}\r\n", ContentMD5);
            sb.AppendFormat("CacheControl: {0}\r\n", CacheControl);
            sb.AppendFormat("BlobSequenceNumber: {0}\r\n", BlobSequenceNumber);
            sb.AppendFormat("AccessTier: {0}\r\n", AccessTier);
            sb.AppendFormat("LeaseStatus: {0}\r\n", LeaseStatus);
            sb.AppendFormat("LeaseState: {0}\r\n", LeaseState);
            sb.AppendFormat("LeaseDuration: {0}\r\n", LeaseDuration);
            sb.AppendFormat("CopyId: {0}\r\n", CopyId);
            sb.AppendFormat("CopyStatus: {0}\r\n", CopyStatus);
            sb.AppendFormat("CopySource: {0}\r\n", CopySource);
            sb.AppendFormat("CopyProgress: {0}\r\n", CopyProgress);
            sb.AppendFormat("CopyCompletionTime: {0}\r\n", CopyCompletionTime);
            sb.AppendFormat("CopyStatusDescription: {0}\r\n", CopyStatusDescription);
            sb.AppendFormat("ServerEncrypted: {0}\r\n", ServerEncrypted);
            sb.AppendFormat("IncrementalCopy: {0}\r\n", IncrementalCopy);
            sb.AppendFormat("AccessTierInferred: {0}\r\n", AccessTierInferred);
            sb.AppendFormat("AccessTierChangeTime: {0}\r\n", AccessTierChangeTime);
            sb.AppendFormat("DeletedTime: {0}\r\n", DeletedTime);
            sb.AppendFormat("RemainingRetentionDays: {0}\r\n", RemainingRetentionDays);
            foreach(KeyValuePair<string, string> kvp in Metadata)
                sb.AppendFormat("Metadata: {0} = {1}\r\n", kvp.Key, kvp.Value);
            return sb.ToString();
        }
    }
}
