namespace Galdezo.Agent.Shared;

/// <summary>
/// Provides access to the <see cref="Shell"/> functions.
/// </summary>
public interface IShellClient
{
    /// <summary>
    /// Starts a user host in the specified mode.
    /// </summary>
    /// <param name="mode">User host mode.</param>
    /// <returns>Success.</returns>
    bool StartUserHost(OperatingMode mode);
}
