/*
 * Holds fixed version numbers and a release suffix, and builds a version string from them. The
 * static constructor sets every field before FormatVersion can read one.
 */
using System;

static class BuildSettings
{
    internal static int Major;
    internal static int Minor;
    internal static int Build;
    internal static int Revision;
    internal static string ReleaseChannel;
    internal static string ReleaseSuffix;
    static BuildSettings()
    {
        Major = 3;
        Minor = 9;
        Build = 2923;
        Revision = 5397;
        ReleaseChannel = d.be("", 61896);
        ReleaseSuffix = d.be("", 63306);
        // A blank channel, one equal to either of two values, or one starting with a given prefix
        // (all ignoring case) keeps the default suffix; any other channel becomes the suffix.
        if (string.IsNullOrWhiteSpace(ReleaseChannel) || ReleaseChannel.Equals(d.be("", 62604), StringComparison.OrdinalIgnoreCase) || ReleaseChannel.Equals(d.be("", 58809), StringComparison.OrdinalIgnoreCase) || ReleaseChannel.StartsWith(d.be("", 57348), StringComparison.OrdinalIgnoreCase)) { ReleaseSuffix = d.be("", 63306); return; }
        ReleaseSuffix = ReleaseChannel;
    }
    internal static string FormatVersion()
    {
        // Joins 3, 9, 2923 and 5397 with one separator, then adds the suffix between two
        // delimiters unless it equals the no-suffix value.
        return Major.ToString() + d.be("", 57722) + Minor.ToString() + d.be("", 57722) + Build.ToString() + d.be("", 57722) + Revision.ToString() + (ReleaseSuffix.Equals(d.be("", 60417)) ? "" : d.be("", 63416) + ReleaseSuffix + d.be("", 58693));
    }
}
