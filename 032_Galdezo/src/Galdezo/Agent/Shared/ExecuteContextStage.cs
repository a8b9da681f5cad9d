namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines the available stages of an execute context.
///
/// </summary>
public enum ExecuteContextStage
{
    /// <summary>
    /// Stages are ordered by value, so they can be compared numerically, with Production the
    /// highest.
    /// </summary>
    Development = 25,
    Test = 50,
    Acceptation = 75,
    Production = 100
}
