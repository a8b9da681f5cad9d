namespace Galdezo.Server.PowerShell
{
    /// <summary>
    /// Query keys and patterns the Get cmdlets send with their list requests.
    /// </summary>
    internal static class NameFilter
    {
        internal const string Prefix = "^";
    }

    internal static class AuthenticatorFilter
    {
        internal const string Search = "search";
        internal const string Name = "name";
    }

    internal static class EventCollectorFilter
    {
        internal const string Search = "search";
        internal const string Name = "name";
    }

    internal static class IdentitySourceFilter
    {
        internal const string Search = "search";
        internal const string Name = "name";
    }

    internal static class DeviceRegistrationFilter
    {
        internal const string Search = "search";
        internal const string Name = "name";
    }
}
