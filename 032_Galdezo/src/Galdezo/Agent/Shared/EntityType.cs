namespace Galdezo.Agent.Shared;

/// <summary>
/// Contains a range of data types EntityConverter types supports.
/// </summary>
public enum EntityType
{
    /// <summary>
    /// An entity cannot be identified.
    /// </summary>
    Unknown,

    /// <summary>
    /// System entity.
    /// </summary>
    System = 1,

    /// <summary>
    /// Zone entity.
    /// </summary>
    Zone = 3,

    /// <summary>
    /// Device entity.
    /// </summary>
    Device = 6,

    /// <summary>
    /// Package entity.
    /// </summary>
    Package = 10,

    /// <summary>
    /// Workspace entity.
    /// </summary>
    Workspace = 16,

    /// <summary>
    /// Team entity.
    /// </summary>
    Team = 22,

    /// <summary>
    /// Credential entity.
    /// </summary>
    Credential = 25,

    /// <summary>
    /// Deployment entity.
    /// </summary>
    Deployment = 28,

    /// <summary>
    /// Content entity.
    /// </summary>
    Content = 29
}
