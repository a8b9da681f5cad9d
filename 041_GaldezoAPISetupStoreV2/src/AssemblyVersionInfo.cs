/*
 * Builds a dotted four-part version string with a channel suffix; the static constructor fixes the
 * numbers and derives the channel from the branch name.
 */
using System;

internal static class AssemblyVersionInfo
{
    internal static int Major;
    internal static int Minor;
    internal static int Build;
    internal static int Revision;
    internal static string Branch;
    internal static string Channel;

    static AssemblyVersionInfo()
    {
        Major = 4;
        Minor = 2;
        Build = 3735;
        Revision = 5913;
        Branch = "";
        Channel = "";

        // An empty, "-", "master" or "feature/..." branch gives an empty channel; any other branch
        // name becomes the channel.
        if (string.IsNullOrWhiteSpace(Branch) ||
            Branch.Equals("-", StringComparison.OrdinalIgnoreCase) ||
            Branch.Equals("master", StringComparison.OrdinalIgnoreCase))
        {
            Channel = "";
        }
        else if (Branch.StartsWith("feature/", StringComparison.OrdinalIgnoreCase))
        {
            Channel = "";
        }
        else
        {
            Channel = Branch;
        }
    }

    internal static string GetVersion()
    {
        // Only a channel of exactly "release" (case-sensitive) drops the suffix; with the empty
        // channel set above this returns "4.2.3735.5913-".
        return Major.ToString() + "." + Minor.ToString() + "." + Build.ToString() + "." + Revision.ToString() + (!Channel.Equals("release") ? "-" + Channel + "" : "");
    }
}
