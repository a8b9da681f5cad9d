namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Defines a special segment for an OData path, these special segments are defined in the ODATA
    /// specification in order to have utility information in the OData path, such as value, ref or count.
    /// These segments are special and provide metadata or information about retrieval calls.
    /// </summary>
    public abstract class RestPathSpecialSegment : RestPathSegment
    {
        internal RestPathSpecialSegment(string segment) : base(segment)
        {
        }
    }
}
