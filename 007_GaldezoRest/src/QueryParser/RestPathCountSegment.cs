using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a count segment in an OData query which represents a count of
    /// all matching elements.
    /// </summary>
    public sealed class RestPathCountSegment : RestPathSpecialSegment
    {
        private readonly RestType type;

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathCountSegment.xml' path='RestPathCountSegment/Name/Docs'/>
        public override String Name { get { return @"$count"; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathCountSegment.xml' path='RestPathCountSegment/TypeReference/Docs'/>
        public override RestType TypeReference { get { return this.type; } }

        internal RestPathCountSegment(RestModel model) : base("$count")
        {
            this.type = model.Get(typeof(Int32), true);
        }
    }
}
