namespace Galdezo.Server.BLL
{
    /// <summary>
    /// What a satellite and its primary server exchange about the satellite's own settings.
    /// </summary>
    internal static class ServerSyncManager
    {
        /// <summary>Settings whose ID holds this mark are the satellite's own: it reports them and takes them back.</summary>
        internal const string UNMANAGED_SETTINGS = "unmanaged";
    }
}
