/*
 * Lists logon, startup, shutdown, refresh, cron, session and network events, each pinned to an
 * explicit integer.
 */
namespace Galdezo.Server.Connector
{
    public enum PackageEvent
    {
        /// <summary>
        /// Zero is GaldezoLogon, so an unset event reads as a logon.
        /// </summary>
        GaldezoLogon = 0,
        DeviceStartup = 1,
        Refresh = 2,
        Cron = 3,
        SessionConnect = 4,
        SessionDisconnect = 5,
        SessionLock = 6,
        SessionUnlock = 7,
        AgentStartup = 8,
        DeviceShutdown = 9,
        UserLogin = 10,
        UserLogout = 11,
        NetworkChange = 12
    }
}
