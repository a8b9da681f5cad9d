/*
 * Holds fixed version numbers and a build tag and joins them into one version string; the static
 * constructor settles Tag from RawTag before Describe reads it.
 */
using System;

internal static class BuildInfo
{
    internal static int MajorVersion = 4;
    internal static int MinorVersion = 2;
    internal static int BuildNumber = 3735;
    internal static int Revision = 5913;
    internal static string RawTag = "";
    internal static string Tag = StringDecoder.Decode("", 59160);

    /// <summary>
    /// RawTag becomes Tag only when it is non-blank and passes all three fixed-string checks;
    /// otherwise Tag gets the fallback, which with RawTag empty is always the case.
    /// </summary>
    static BuildInfo()
    {
        if (string.IsNullOrWhiteSpace(RawTag) || RawTag.Equals(StringDecoder.Decode("", 57588), StringComparison.OrdinalIgnoreCase) || RawTag.Equals(StringDecoder.Decode("", 58321), StringComparison.OrdinalIgnoreCase) || RawTag.StartsWith(StringDecoder.Decode("", 59411), StringComparison.OrdinalIgnoreCase))
            Tag = StringDecoder.Decode("", 59160);
        else
            Tag = RawTag;
    }

    internal static string Describe()
    {
        // The four numbers share one separator, and Tag is appended between two fixed strings only
        // when it differs from a fixed value.
        return MajorVersion.ToString() + StringDecoder.Decode("", 59699) + MinorVersion.ToString() + StringDecoder.Decode("", 59699) + BuildNumber.ToString() + StringDecoder.Decode("", 59699) + Revision.ToString() + (!Tag.Equals(StringDecoder.Decode("", 58157)) ? StringDecoder.Decode("", 57404) + Tag + StringDecoder.Decode("", 57869) : "");
    }
}
