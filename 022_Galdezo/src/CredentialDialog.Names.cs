/// <summary>
/// Where the user host's pages are.
/// </summary>
internal static class UserHostWebResourceProvider
{
    internal const string WinAuthLogin = "http://localhost/winauth_login.html";
}

/// <summary>
/// Commands exchanged with the credential page.
/// </summary>
internal static class CommandType
{
    internal const string SEND_AUTH_CREDENTIALS = "send_auth_credentials";
    internal const string RECIEVE_AUTH_CREDENTIALS = "recieve_auth_credentials";
    internal const string CANCEL = "cancel";
    internal const string WINDOW_RESIZE = "window_resize";
}

/// <summary>
/// Value names in the messages exchanged with the credential page.
/// </summary>
internal static class ValueNameType
{
    internal const string COMMAND = "command";
    internal const string USERNAME = "username";
    internal const string PASSWORD = "password";
    internal const string INNER_WIDTH = "innerWidth";
    internal const string INNER_HEIGHT = "innerHeight";
    internal const string AUTH_REQUEST = "authRequest";
    internal const string ADDITIONAL_DATA = "additionalData";
    internal const string AUTH_TYPE = "authType";
    internal const string REQUIRE_USERNAME = "requireUsername";
}
