namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines the concurrency restrictions for a package or action set.
/// </summary>
public enum ActionConcurrencyMode
{
    /// <summary>
    /// Default concurrency for the context.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Always run without any restrictions.
    /// </summary>
    Always = 1,

    /// <summary>
    /// Per device concurrency.
    /// </summary>
    PerDevice = 2,

    /// <summary>
    /// Per user concurrency.
    /// </summary>
    PerUser = 3
}
