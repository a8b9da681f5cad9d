using System;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// A path segment defines a segment in the path. In an URI path, there is a / separator between
    /// each segment, each segment can have a set of meanings.
    /// </summary>
    public abstract class RestPathSegment
    {
        /// <summary>
        /// Contains the segment as a string.
        /// </summary>
        protected readonly String segment;

        /// <summary>
        /// Gets the name of the segment.
        /// </summary>
        public abstract String Name { get; }

        /// <summary>
        /// The base type that this path segment refers to.
        /// </summary>
        public abstract RestType TypeReference { get; }

        internal RestPathSegment(String segment)
        {
            this.segment = segment;
        }

        internal static RestPathSegment CreateForProperty(RestPropertyType property)
        {
            if (property is RestNavigationPropertyType)
                return new RestPathNavigationSegment((RestNavigationPropertyType)property);
            else
                return new RestPathPropertySegment(property);
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathSegment.xml' path='RestPathSegment/ToString/*'/>
        public override String ToString()
        {
            return this.segment;
        }
    }
}
