/*
 * Builds the program's version string from four fixed numbers and an optional release tag. The
 * static constructor sets the numbers and derives the tag from a decoded release label.
 * ToVersionString joins the numbers with a decoded separator and appends the tag inside decoded
 * delimiters, unless the tag equals a decoded sentinel.
 */
using System;

internal static class VersionInfo
{
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static int Revision;
    internal static string ReleaseLabel;
    internal static string ReleaseTag;

    static VersionInfo()
    {
        MajorVersion = 3;
        MinorVersion = 9;
        BuildNumber = 2923;
        Revision = 5397;
        ReleaseLabel = StringDecoder.Decode("", 58566);
        ReleaseTag = StringDecoder.Decode("", 63558);

        // A blank label, a label matching either of two decoded values, or one starting with a
        // decoded prefix keeps the default tag; any other label becomes the tag.
        if (string.IsNullOrWhiteSpace(ReleaseLabel)
            || ReleaseLabel.Equals(StringDecoder.Decode("", 62515), StringComparison.OrdinalIgnoreCase)
            || ReleaseLabel.Equals(StringDecoder.Decode("", 62957), StringComparison.OrdinalIgnoreCase)
            || ReleaseLabel.StartsWith(StringDecoder.Decode("", 57455), StringComparison.OrdinalIgnoreCase))
        {
            ReleaseTag = StringDecoder.Decode("", 63558);
            return;
        }

        ReleaseTag = ReleaseLabel;
    }

    internal static string ToVersionString()
    {
        string separator = StringDecoder.Decode("", 59585);
        string version = MajorVersion.ToString() + separator + MinorVersion.ToString() + separator + BuildNumber.ToString() + separator + Revision.ToString();

        // This check is ordinal and case-sensitive, unlike the constructor's label checks.
        if (!ReleaseTag.Equals(StringDecoder.Decode("", 59444)))
        {
            return version + StringDecoder.Decode("", 61939) + ReleaseTag + StringDecoder.Decode("", 61267);
        }

        return version;
    }
}
