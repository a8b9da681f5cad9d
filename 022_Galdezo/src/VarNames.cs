/// <summary>
/// Names of the variables the user host hands to the agent.
/// </summary>
internal static class VarNames
{
    internal const string USER = "USER";
    internal const string DOMAIN = "DOMAIN";
    internal const string ACCOUNT = "ACCOUNT";
    internal const string SESSION_ID = "SESSION_ID";
    internal const string SPECIAL_FOLDER_USERPROFILE = "SPECIAL_FOLDER_USERPROFILE";
    internal const string SPECIAL_FOLDER_APPDATA = "SPECIAL_FOLDER_APPDATA";
    internal const string SPECIAL_FOLDER_LOCALAPPDATA = "SPECIAL_FOLDER_LOCALAPPDATA";
    internal const string SPECIAL_FOLDER_DESKTOP = "SPECIAL_FOLDER_DESKTOP";
    internal const string SPECIAL_FOLDER_FAVORITES = "SPECIAL_FOLDER_FAVORITES";
    internal const string SPECIAL_FOLDER_MYDOCS = "SPECIAL_FOLDER_MYDOCS";
    internal const string SPECIAL_FOLDER_SENDTO = "SPECIAL_FOLDER_SENDTO";
    internal const string SPECIAL_FOLDER_STARTMENU = "SPECIAL_FOLDER_STARTMENU";
    internal const string SPECIAL_FOLDER_STARTUP = "SPECIAL_FOLDER_STARTUP";
    internal const string SPECIAL_FOLDER_PROGRAMS = "SPECIAL_FOLDER_PROGRAMS";
    internal const string SPECIAL_FOLDER_TEMP = "SPECIAL_FOLDER_TEMP";
    internal const string SPECIAL_FOLDER_TEMP_DEVICE = "SPECIAL_FOLDER_TEMP_DEVICE";
}

/// <summary>
/// Where the user host's own files are: the folder variables that hold them, and the device temp folder below the user's application data.
/// </summary>
internal static class AppLocation
{
    internal const string GALDEZO_FOLDER = VarNames.SPECIAL_FOLDER_LOCALAPPDATA;
    internal const string CONFIG_FOLDER = VarNames.SPECIAL_FOLDER_APPDATA;
    internal const string LOG_FOLDER = VarNames.SPECIAL_FOLDER_LOCALAPPDATA;
    internal const string TEMP_DEVICE = "Temp";
}
