namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines the execute context for an action.
/// </summary>
public enum ActionContext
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
    ElevatedUser,

    /// <summary>
    /// The server side execution via HTTP.
    /// </summary>
    Server
}
