namespace Galdezo.DAL
{
    /// <summary>
    /// State of a <see cref="DataObject"/>.
    /// </summary>
    public enum DataObjectState
    {
        /// <summary>Created in code and not yet stored: committing it adds it.</summary>
        New = 0,

        /// <summary>Read from the database and shared (as by a cache): not to be changed.</summary>
        ReadOnly,

        /// <summary>A private instance of a stored object: it may be changed and committed.</summary>
        Writable,
    }
}
