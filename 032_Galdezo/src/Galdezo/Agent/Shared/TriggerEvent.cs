namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines a trigger that may cause refreshing of the zone from the repositories.
/// </summary>

public enum TriggerEvent
{
    /// <summary>
    /// No new trigger, keep the existing one.
    /// </summary>
    None = -1,

    /// <summary>
    /// User logon.
    /// </summary>
    GaldezoLogon,

    /// <summary>
    /// Device startup.
    /// </summary>
    DeviceStartup,

    /// <summary>
    /// Device or user refresh.
    /// </summary>
    Refresh,

    /// <summary>
    /// User session connect.
    /// </summary>
    SessionConnect = 4,

    /// <summary>
    /// User session disconnect.
    /// </summary>
    SessionDisconnect,

    /// <summary>
    /// User session lock.
    /// </summary>
    SessionLock,

    /// <summary>
    /// User session unlock.
    /// </summary>
    SessionUnlock,

    /// <summary>
    /// Agent service startup.
    /// </summary>
    AgentStartup,

    /// <summary>
    /// Device shutdown.
    /// </summary>
    DeviceShutdown,

    /// <summary>
    /// User sign-in (i.e. when the logon component was not installed).
    /// </summary>
    UserLogin,

    /// <summary>
    /// User sign-out (i.e. Windows logoff event).
    /// </summary>
    UserLogout,

    /// <summary>
    /// Network connection change.
    /// </summary>
    NetworkChange
}
