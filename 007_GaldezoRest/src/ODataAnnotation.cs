namespace Galdezo.Rest
{
    /// <summary>
    /// Names of the annotations an entry carries on the wire and in audit records.
    /// </summary>
    public static class ODataAnnotation
    {
        /// <summary>The type annotation of a mapped entry.</summary>
        public const string TypeName = "X-Type";

        /// <summary>Key of the type in an audit record.</summary>
        public const string TypeToType = "@type";

        /// <summary>A property annotation that links the property to an entity by its path.</summary>
        public const string AssociationName = "odata.bind";

        /// <summary>Suffix of a linked property's name in an audit record.</summary>
        public const string SuffixNavigation = "@odata.bind";
    }
}
