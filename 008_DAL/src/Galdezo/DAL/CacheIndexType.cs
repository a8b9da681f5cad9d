namespace Galdezo.DAL
{
    /// <summary>
    /// Kind of index <see cref="CacheIndexFactory{TKey, TValue}"/> creates.
    /// </summary>
    public enum CacheIndexType
    {
        /// <summary>Several values per key (<see cref="CacheIndexMulti{TKey, TValue}"/>).</summary>
        Default = 0,

        /// <summary>One value per key (<see cref="CacheIndexUnique{TKey, TValue}"/>).</summary>
        Unique,
    }
}
