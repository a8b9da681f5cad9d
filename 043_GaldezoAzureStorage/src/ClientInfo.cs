/*
 * Stores the client version numbers and a display suffix, and formats them into a version string.
 * The static constructor keeps HostName as the suffix unless it is blank, "unknown", "none" or
 * starts with "$(GIT"; in those cases the fixed fallback is used.
 */
using System;

internal static class ClientInfo
{
    internal static int MajorVersion = 3;
    internal static int MinorVersion = 9;
    internal static int BuildNumber = 2923;
    internal static int Revision = 5397;

    internal static string HostName = "WezelAPI";
    internal static string Suffix = "WezelAPI";

    static ClientInfo()
    {
        if( string.IsNullOrWhiteSpace( HostName ) ||
            HostName.Equals( "unknown", StringComparison.OrdinalIgnoreCase ) ||
            HostName.Equals( "none", StringComparison.OrdinalIgnoreCase ) ||

            HostName.StartsWith( "$(GIT", StringComparison.OrdinalIgnoreCase )
        )
        {
            //Not Found
            Suffix = "WezelAPI";
        }
        else
        {
            //Found
            Suffix = HostName;
        }
    }
    internal static string BuildVersionString()
    {
        // With the shown values this returns "3.9.2923.5397 (WezelAPI)". The parenthesised suffix
        // is left out only when it is exactly "release", compared case-sensitively.
        return MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + Revision + ( ( !Suffix.Equals( "release" ) ) ? " (" + Suffix + ")" : "" );
    }
}
