using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a cast segment in an OData path.
    /// </summary>
    public sealed class RestPathCastSegment : RestPathSegment
    {
        private readonly RestType type;

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathCastSegment.xml' path='RestPathCastSegment/TypeReference/Docs'/>
        public override RestType TypeReference { get { return this.type; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathCastSegment.xml' path='RestPathCastSegment/Name/Docs'/>
        public override String Name { get { return this.TypeReference.FullName; } }

        internal RestPathCastSegment(RestType type) : base(type.FullName)
        {
            this.type = type;
        }
    }
}
