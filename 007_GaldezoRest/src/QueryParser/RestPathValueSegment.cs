using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a value segment in an OData path, $value is a special segment in OData paths
    /// that indicates the value for the selected set of entries.
    /// </summary>
    public sealed class RestPathValueSegment : RestPathSpecialSegment
    {
        /// <include file='../../../cooked-api-docs/doc-comments/RestPathValueSegment.xml' path='RestPathValueSegment/Name/Docs'/>
        public override String Name { get { return @"$value"; } }

        /// <summary>
        /// Gets the type of the segment.
        /// </summary>
        public override RestType TypeReference { get { return null; } }

        internal RestPathValueSegment() : base("$value")
        {
        }
    }
}
