namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// The claim names of the device registration tokens the agent signs for the server.
    /// </summary>
    internal static class TokenClaims
    {
        internal const string TOKEN_TYPE_KEY = "typ";
        internal const string TOKEN_UNIQUE_DEVICE_NAME_KEY = "unique_name";
        internal const string TOKEN_NOT_BEFORE_KEY = "nbf";
        internal const string TOKEN_EXPIRES_KEY = "exp";
        internal const string TOKEN_CERTIFICATE_KEY = "cert";
    }
}
