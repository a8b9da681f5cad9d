using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a batch segment in an OData path, $batch is a special segment in OData paths
    /// that indicates the batch endpoint.
    /// </summary>
    public sealed class RestPathBatchSegment : RestPathSpecialSegment
    {
        /// <include file='../../../cooked-api-docs/doc-comments/RestPathBatchSegment.xml' path='RestPathBatchSegment/Name/Docs'/>
        public override String Name { get { return @"$batch"; } }

        /// <summary>
        /// Gets the type of the segment.
        /// </summary>
        public override RestType TypeReference { get { return null; } }

        internal RestPathBatchSegment() : base("$batch")
        {
        }
    }
}
