/*
 * Holds a four-part version number and a release channel, which the static constructor filters
 * before GetVersionString joins them into one display string.
 */
using System;

internal static class VersionInfo
{
    internal static int MajorVersion;
    internal static int MinorVersion = 10;
    internal static int BuildNumber = 3573;
    internal static int Revision = 5871;
    internal static string RequestedChannel = "";
    internal static string Channel = "";


    /// <summary>
    /// Field initializers run before this body, so these assignments override them; a channel that
    /// is blank, "Unknown" or starts with "HEAD " is not kept.
    /// </summary>
    static VersionInfo()
    {
        MajorVersion = 3;
        RequestedChannel = "";
        if (!string.IsNullOrWhiteSpace(RequestedChannel) && !RequestedChannel.Equals("", StringComparison.OrdinalIgnoreCase)
            && !RequestedChannel.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            && !RequestedChannel.StartsWith("HEAD ", StringComparison.OrdinalIgnoreCase))
        {
            Channel = RequestedChannel;
        }
        else
        {
            Channel = "";
        }
    }

    internal static string GetVersionString()
    {
        // Any channel but "master" is added in parentheses, e.g. "beta" gives
        // "3.10.3573.5871(beta)".
        return $"{MajorVersion}.{MinorVersion}.{BuildNumber}.{Revision}" + (!Channel.Equals("master") ? $"({Channel})" : "");
    }
}
