namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines the environment with definitions that are being enforced down to the device.
/// </summary>
public enum DeploymentMode
{
    /// <summary>
    /// No environment context is enforced.
    /// </summary>
    Disabled,

    /// <summary>
    /// Applies to the current user only.
    /// </summary>
    User,

    /// <summary>
    /// Applies to the device.
    /// </summary>
    Device
}
