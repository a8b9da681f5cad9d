using System;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a property (non navigation) of an entity (complex type or entity type) according to the path.
    /// </summary>
    public class RestPathPropertySegment : RestPathSegment
    {
        private readonly Model.RestPropertyType property;

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathPropertySegment.xml' path='RestPathPropertySegment/Type/Docs'/>
        public Model.RestPropertyType Type { get { return this.property; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathPropertySegment.xml' path='RestPathPropertySegment/Name/Docs'/>
        public override String Name { get { return this.Type.Name; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathPropertySegment.xml' path='RestPathPropertySegment/TypeReference/Docs'/>
        public override RestType TypeReference { get { return this.Type.Type; } }

        internal RestPathPropertySegment(RestPropertyType property) : base(property.Name)
        {
            this.property = property;
        }
    }
}
