namespace Galdezo.Json.Db
{
    /// <summary>
    /// The operations a transaction action applies to a collection.
    /// </summary>
    public enum JsonTransactionOperation
    {
        /// <summary>
        /// Changes no document; carries the collection's row version.
        /// </summary>
        None = 0,

        /// <summary>
        /// Adds a new document.
        /// </summary>
        Insert = 1,

        /// <summary>
        /// Replaces the document of an existing id.
        /// </summary>
        Update = 2,

        /// <summary>
        /// Removes the document of an id.
        /// </summary>
        Delete = 3,

        /// <summary>
        /// Removes every document of the collection.
        /// </summary>
        Clear = 4,

        /// <summary>
        /// Removes the collection from the database.
        /// </summary>
        Drop = 5,
    }
}
