/*
 * Builds a version string from fixed version numbers and a channel name. The static constructor
 * sets the fields and derives Channel from RawChannel, and ToVersionString reads the fields it
 * sets.
 */
using System;

internal static class BuildInfo
{

    internal static int MajorVersion = 3;

    internal static int MinorVersion = 9;

    internal static int BuildNumber = 2923;

    internal static int Revision = 5397;

    internal static string RawChannel;

    internal static string Channel;

    static BuildInfo()
    {

        MajorVersion = 3;
        MinorVersion = 9;
        BuildNumber = 2923;
        Revision = 5397;
        RawChannel = "";
        Channel = "";

        // Blank, "Unknown" and "IIS", in any letter case, all give an empty channel, and so does
        // any name starting with "DEVONLY".
        if (string.IsNullOrWhiteSpace(RawChannel) || RawChannel.Equals("Unknown", StringComparison.OrdinalIgnoreCase) || RawChannel.Equals("IIS", StringComparison.OrdinalIgnoreCase))
        {
            Channel = "";
        }
        else if (RawChannel.StartsWith("DEVONLY", StringComparison.OrdinalIgnoreCase))
        {
            Channel = "";
        }
        else
        {
            Channel = RawChannel;
        }
    }

    /// <summary>
    /// Gives "3.9.2923.5397" for the values above. Unless Channel is exactly "DEV" (a
    /// case-sensitive check), it then appends a hyphen, Channel and the text returned by
    /// StringDecoder.DecryptText.
    /// </summary>
    internal static string ToVersionString() => MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + Revision + (!Channel.Equals("DEV") ? "-" + Channel + StringDecoder.DecryptText("", 62824) : "");
}
