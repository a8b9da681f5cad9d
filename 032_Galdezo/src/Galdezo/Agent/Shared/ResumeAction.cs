namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines the resume response to the <see cref="IShell.Install"/> and <see cref="IShell.Uninstall"/>.
/// </summary>
public enum ResumeAction
{
    /// <summary>
    /// Throws an exception (by default).
    /// </summary>
    Throw = 0,

    /// <summary>
    /// Continues with the next action set.
    /// </summary>
    Continue = 1,

    /// <summary>
    /// Skips the rest of the current action set and starts with the next action set.
    /// </summary>
    SkipActionSet = 2,

    /// <summary>
    /// Skips the rest of the current action set and the entire next action set.
    /// </summary>
    SkipActionSets = 3,

    /// <summary>
    /// Skips to the next package.
    /// </summary>
    SkipPackage = 4,

    /// <summary>
    /// Indicates an shutdown request for the next updated device, trigger a logoff/shutdown.
    /// </summary>
    ShutdownRequestedResume = 5,

    /// <summary>
    /// Indicates an shutdown request to complete current operation.
    /// </summary>
    ShutdownRequestedDone = 6,
}
