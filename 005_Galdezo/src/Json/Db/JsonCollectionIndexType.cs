namespace Galdezo.Json.Db
{
    /// <summary>
    /// The types of collection indexes.
    /// </summary>
    public enum JsonCollectionIndexType
    {
        /// <summary>
        /// Specifies a unique index type.
        /// </summary>
        Unique = 0,

        /// <summary>
        /// Specifies a hashing index type.
        /// </summary>
        Hash = 1,
    }
}
