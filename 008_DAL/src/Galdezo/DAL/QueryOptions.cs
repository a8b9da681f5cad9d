using System;

namespace Galdezo.DAL
{
    /// <summary>
    /// Options of a query, combined as flags; a cache scope hands its options on to the queries
    /// run inside it (see <see cref="CacheScope"/>).
    /// </summary>
    [Flags]
    public enum QueryOptions
    {
        None = 0,

        /// <summary>The query only reads. With <see cref="PreferSecondaryReplica"/> it goes to a read-only replica.</summary>
        ReadOnly = 1,

        /// <summary>With <see cref="ReadOnly"/>, the query takes the read-only intent connection string.</summary>
        PreferSecondaryReplica = 2,

        /// <summary>The query runs on its own connection, outside the flow's open transaction.</summary>
        BypassTransaction = 4,

        /// <summary>Answer from the cache only; a cache scope does not hand this option on.</summary>
        CacheOnly = 8,
    }
}
