using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a navigation segment for an OData path.
    /// </summary>
    public sealed class RestPathNavigationSegment : RestPathPropertySegment
    {
        internal RestPathNavigationSegment(RestNavigationPropertyType property) : base(property)
        {
        }
    }
}
