namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines the execute context for a filter.
/// </summary>
public enum FilterContext
{
    /// <summary>
    /// Execute as local service.
    /// </summary>
    Device,

    /// <summary>
    /// Execute as current user.
    /// </summary>
    User,

    /// <summary>
    /// Execute as elevated user.
    /// </summary>
    ElevatedUser
}
