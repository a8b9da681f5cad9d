/*
 * Holds fixed version numbers and a release channel. The static constructor normalises the channel
 * so that Describe prints a channel suffix only when the build is off the release line.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("Web Tokens")]
[assembly: AssemblyVersion("4.2.3735.5913")]

internal static class BuildInfo
{
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static int Revision;
    internal static string RawChannel;
    internal static string Channel;

    static BuildInfo()
    {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        Revision = 5913;
        RawChannel = "";
        Channel = "Release";
        // Blank, "Release", "Main" and any "Release/..." value, compared ignoring case, all
        // collapse to "Release"; with RawChannel empty, Channel stays "Release".
        if (string.IsNullOrWhiteSpace(RawChannel) ||
            RawChannel.Equals("Release", StringComparison.OrdinalIgnoreCase) ||
            RawChannel.Equals("Main", StringComparison.OrdinalIgnoreCase) ||
            RawChannel.StartsWith("Release/", StringComparison.OrdinalIgnoreCase))
        {
            Channel = "Release";
            return;
        }
        Channel = RawChannel;
    }

    internal static string Describe()
    {
        // With the values above this gives "4.2.3735.5913"; a channel of "Beta" would give
        // "4.2.3735.5913 (Beta)".
        return MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + Revision +
            (!Channel.Equals("Release") ? " (" + Channel + ")" : "");
    }
}
