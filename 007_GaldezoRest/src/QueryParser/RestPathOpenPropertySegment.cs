using System;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a open property segment in an OData path.
    /// </summary>
    public sealed class RestPathOpenPropertySegment : RestPathSegment
    {
        private readonly String property;

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathOpenPropertySegment.xml' path='RestPathOpenPropertySegment/Name/Docs'/>
        public override String Name { get { return this.property; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathOpenPropertySegment.xml' path='RestPathOpenPropertySegment/TypeReference/Docs'/>
        public override Model.RestType TypeReference { get { return null; } }

        internal RestPathOpenPropertySegment(String property) : base(property)
        {
            this.property = property;
        }
    }
}
