namespace Galdezo.Agent.Shared;

/// <summary>
/// Contains a range of filter comparision operators.
/// </summary>
public enum FilterOperator
{
    /// <summary>
    /// Equals.
    /// </summary>
    Equal = 0,

    /// <summary>
    /// Not equals.
    /// </summary>
    NotEqual = 1,

    /// <summary>
    /// Contains.
    /// </summary>
    Contains = 2,

    /// <summary>
    /// Not contains.
    /// </summary>
    NotContains = 3,

    /// <summary>
    /// Starts with.
    /// </summary>
    StartsWith = 4,

    /// <summary>
    /// Ends with.
    /// </summary>
    EndsWith = 5,

    /// <summary>
    /// Greater then.
    /// </summary>
    GreaterThan = 6,

    /// <summary>
    /// Less then.
    /// </summary>
    LessThan = 7,

    /// <summary>
    /// IS NULL.
    /// </summary>
    IsNull = 8,

    /// <summary>
    /// NOT NULL.
    /// </summary>
    IsNotNull = 9,

    /// <summary>
    /// Greater then or equal to.
    /// </summary>
    GreaterThanOrEqual = 10,

    /// <summary>
    /// Less then of equal to.
    /// </summary>
    LessThanOrEqual = 11
}
