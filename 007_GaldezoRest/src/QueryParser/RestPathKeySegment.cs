using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// A path segment that represents selection of a key.
    /// </summary>
    public sealed class RestPathKeySegment : RestPathSegment
    {
        private readonly string name;
        private readonly RestType type;

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathKeySegment.xml' path='RestPathKeySegment/Name/Docs'/>
        public override String Name { get { return this.name; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathKeySegment.xml' path='RestPathKeySegment/TypeReference/Docs'/>
        public override RestType TypeReference { get { return this.type; } }

        internal RestPathKeySegment(RestType type, String name) : base(name)
        {
            this.name = name;
            this.type = type;
        }
    }
}
