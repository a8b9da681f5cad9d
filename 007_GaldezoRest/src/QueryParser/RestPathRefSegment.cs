using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a ref segment in an OData path, $ref is a special segment in OData paths
    /// that indicates the reference value for an entry.
    /// </summary>
    public sealed class RestPathRefSegment : RestPathSpecialSegment
    {
        /// <include file='../../../cooked-api-docs/doc-comments/RestPathRefSegment.xml' path='RestPathRefSegment/Name/Docs'/>
        public override String Name { get { return @"$ref"; } }

        /// <summary>
        /// Gets the type of the segment.
        /// </summary>
        public override RestType TypeReference { get { return null; } }

        internal RestPathRefSegment() : base("$ref")
        {
        }
    }
}
