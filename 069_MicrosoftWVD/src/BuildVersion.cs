/*
 * Holds fixed build numbers and a release label chosen once by the static constructor, and joins
 * them into one version string.
 */
using System;

internal static class BuildVersion
{
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static int RevisionNumber;
    internal static string ReleaseChannel;
    internal static string ReleaseLabel;

    static BuildVersion()
    {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        RevisionNumber = 5913;
        ReleaseChannel = "";
        ReleaseLabel = f.cm("", 61967);

        // ReleaseChannel is empty here, so IsNullOrWhiteSpace holds and the default label is kept;
        // a channel matching none of the three tests would become the label itself.
        if (string.IsNullOrWhiteSpace(ReleaseChannel)
            || ReleaseChannel.Equals(f.cm("", 61287), StringComparison.OrdinalIgnoreCase)
            || ReleaseChannel.Equals(f.cm("", 57843), StringComparison.OrdinalIgnoreCase)
            || ReleaseChannel.StartsWith(f.cm("", 61596), StringComparison.OrdinalIgnoreCase))
        {
            ReleaseLabel = f.cm("", 61967);
            return;
        }

        ReleaseLabel = ReleaseChannel;
    }

    internal static string ToVersionString()
    {
        var separator = f.cm("", 57959);

        // With the values above the result begins 4, 2, 3735, 5913 joined by the separator; the
        // label is appended, wrapped in two further strings, only when it differs from the
        // compared value.
        return MajorVersion.ToString() + separator + MinorVersion.ToString() + separator + BuildNumber.ToString() + separator + RevisionNumber.ToString()
            + (!ReleaseLabel.Equals(f.cm("", 61697)) ? f.cm("", 62543) + ReleaseLabel + f.cm("", 63585) : "");
    }
}
