/*
 * Holds a four-part version number and a tag, all set once in the static constructor, and joins
 * them into one text through Describe. The tag falls back to a default value when the raw tag is
 * blank or whitespace, equals either of two decoded values ignoring case, or starts with a decoded
 * prefix.
 */
using System;

internal static class BuildInfo
{

    static BuildInfo()
    {
        Major = 3;
        Minor = 9;
        Build = 2923;
        Revision = 5397;
        RawTag = StringDecoder.Decode("", 60856);
        Tag = StringDecoder.Decode("", 59912);
        if (string.IsNullOrWhiteSpace(RawTag) || RawTag.Equals(StringDecoder.Decode("", 57439), StringComparison.OrdinalIgnoreCase) || RawTag.Equals(StringDecoder.Decode("", 62498), StringComparison.OrdinalIgnoreCase) || RawTag.StartsWith(StringDecoder.Decode("", 59453), StringComparison.OrdinalIgnoreCase))
        {
            Tag = StringDecoder.Decode("", 59912);
        }
        else
        {
            Tag = RawTag;
        }
    }

    internal static int Major;

    internal static int Minor;

    internal static int Build;

    internal static int Revision;

    internal static string RawTag;

    internal static string Tag;

    internal static string Describe()
    {
        // The tag part, with its decoded delimiters, is appended only when Tag differs from the
        // decoded value checked here; otherwise the result is just the four numbers with decoded
        // separators between them.
        return Major.ToString() + StringDecoder.Decode("", 59462) + Minor.ToString() + StringDecoder.Decode("", 59462) + Build.ToString() + StringDecoder.Decode("", 59462) + Revision.ToString() + (!Tag.Equals(StringDecoder.Decode("", 62322)) ? StringDecoder.Decode("", 60524) + Tag + StringDecoder.Decode("", 59588) : "");
    }

}
