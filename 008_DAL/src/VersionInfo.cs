/*
 * Holds the build's version parts and suffix as static fields, set once by the static constructor,
 * and joins them into one string in ToVersionString.
 */
using System;

internal static class VersionInfo
{
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static int RevisionNumber;
    internal static string RawSuffix;
    internal static string Suffix;

    /// <summary>
    /// Suffix is derived from RawSuffix: it is either cleared or copied across, depending on the
    /// checks below.
    /// </summary>
    static VersionInfo()
    {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        RevisionNumber = 5913;
        RawSuffix = "";
        Suffix = "";

        if (string.IsNullOrWhiteSpace(RawSuffix)
            || RawSuffix.Equals("", StringComparison.OrdinalIgnoreCase)
            || RawSuffix.Equals("", StringComparison.OrdinalIgnoreCase)
            || RawSuffix.StartsWith("", StringComparison.OrdinalIgnoreCase))
        {
            Suffix = "";
            return;
        }

        Suffix = RawSuffix;
    }

    internal static string ToVersionString()
    {
        var suffixPart = Suffix.Equals("") ? "" : "" + Suffix + "";
        // The numbers are joined in major, minor, build, revision order, with the suffix part
        // last.
        return MajorVersion.ToString() + "" + MinorVersion.ToString() + "" + BuildNumber.ToString() + "" + RevisionNumber.ToString() + suffixPart;
    }
}
