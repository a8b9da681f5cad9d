namespace Galdezo.Server.BLL.Service
{
    /// <summary>
    /// The path under which the zone service API (ServiceHandler) is served.
    /// </summary>
    internal static class ServiceConstants
    {
        internal const string ConfigNamespace = "/api/service/v3/";
    }

    /// <summary>
    /// Names of the values a service request carries.
    /// </summary>
    internal static class ServiceContextTag
    {
        internal const string CacheScope = "CacheScope";
    }

    /// <summary>
    /// The identity that stands for the remote host calling the service: packages entitled to it are listed
    /// beside those of the signed-in user.
    /// </summary>
    internal static class RESTClient
    {
        internal const string REMOTEHOST = "remote-host";
    }
}
