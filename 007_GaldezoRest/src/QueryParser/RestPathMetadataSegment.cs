using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a metadata segment in an OData path, $metadata is a special segment in OData paths
    /// that indicates the metadata for a service.
    /// </summary>
    public sealed class RestPathMetadataSegment : RestPathSpecialSegment
    {
        /// <include file='../../../cooked-api-docs/doc-comments/RestPathMetadataSegment.xml' path='RestPathMetadataSegment/Name/Docs'/>
        public override String Name { get { return @"$metadata"; } }

        /// <summary>
        /// Gets the type of the segment.
        /// </summary>
        public override RestType TypeReference { get { return null; } }

        internal RestPathMetadataSegment() : base("$metadata")
        {
        }
    }
}
