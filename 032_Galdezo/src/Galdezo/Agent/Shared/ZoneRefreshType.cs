namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines a range of possible configuration enforcement strategies.
/// </summary>
public enum ZoneRefreshType
{
    /// <summary>
    /// There is no need to enforce anything.
    /// </summary>
    None = 0,

    /// <summary>
    /// Local refresh, checks to see if the zone is up to date.
    /// </summary>
    LocalRefresh = 100,

    /// <summary>
    /// Local refresh, reads the local zone XML file to enforce the configuration.
    /// </summary>
    ForceLocalRefresh = 101,

    /// <summary>
    /// Local refresh, tries to pull the latest configuration from the repositories.
    /// </summary>
    TryFullRefresh = FullRefresh - 1,

    /// <summary>
    /// Local and remote refresh, compares all entities against the repositories to see if the configuration is up to date.
    /// </summary>
    FullRefresh = 200,

    /// <summary>
    /// Local and remote refresh, pulls all entities from the repositories to enforce the configuration.
    /// </summary>
    ForceFullRefresh = 201
}
