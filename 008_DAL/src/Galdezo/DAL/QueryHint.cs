namespace Galdezo.DAL
{
    /// <summary>
    /// What a query's reader is expected to return, so the provider can stop early.
    /// </summary>
    public enum QueryHint
    {
        /// <summary>Any number of result sets and rows.</summary>
        Default = 0,

        /// <summary>Only the first result set is read.</summary>
        SingleResultSet,

        /// <summary>Only the first row of the first result set is read.</summary>
        SingleRow,
    }
}
