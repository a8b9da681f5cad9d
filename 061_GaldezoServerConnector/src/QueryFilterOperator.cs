namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The comparison a <see cref="QueryFilter"/> makes.
    /// </summary>
    public enum QueryFilterOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        StartsWith,
        EndsWith,
        Contains,
        NotContains
    }

    /// <summary>
    /// How the filters of <see cref="QueryFilters"/> combine.
    /// </summary>
    public enum QueryFilterLogic
    {
        And,
        Or
    }

    /// <summary>
    /// The direction of a <see cref="QuerySort"/>.
    /// </summary>
    public enum QuerySortDirection
    {
        Ascending,
        Descending
    }
}
