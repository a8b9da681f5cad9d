namespace Galdezo.Agent.Shared;

/// <summary>
/// Specifies the user host response on zone trust evaluation.
/// </summary>
public enum ApprovalState
{
    /// <summary>
    /// The zone has been approved, the shell is allowed to load and process the zone into memeory.
    /// </summary>
    Accepted,

    /// <summary>
    /// The zone has been denied, the shell shall exit the enforcement process silently.
    /// </summary>
    Denied,

    /// <summary>
    /// The zone is still awaiting approval, the shell may continue loading the zone but is not allowed to
    /// enforce the zone onto the device.
    /// </summary>
    Pending
}
