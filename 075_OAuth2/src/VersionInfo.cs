/// <summary>
/// Holds fixed version numbers and derives a release suffix in the static constructor. A blank
/// channel, or one equal to Master or Local or starting with origin (ignoring case), gives release,
/// and any other channel becomes the suffix itself. FormatVersion joins the four numbers with a
/// decoded separator and appends the suffix between two decoded strings, unless the suffix equals
/// another decoded value.
/// </summary>
internal static class VersionInfo {
    internal static int Major;
    internal static int Minor;
    internal static int Build;
    internal static int Revision;
    internal static string ReleaseChannel;
    internal static string ReleaseSuffix;

    static VersionInfo() {
        Major = 3;
        Minor = 9;
        Build = 2923;
        Revision = 5397;
        ReleaseChannel = StringDecoder.Decode("", 58815);
        ReleaseSuffix = "release";
        if (string.IsNullOrWhiteSpace(ReleaseChannel) || ReleaseChannel.Equals("Master", System.StringComparison.OrdinalIgnoreCase) || ReleaseChannel.Equals("Local", System.StringComparison.OrdinalIgnoreCase) || ReleaseChannel.StartsWith("origin", System.StringComparison.OrdinalIgnoreCase)) {
            ReleaseSuffix = "release";
        } else {
            ReleaseSuffix = ReleaseChannel;
        }
    }

    internal static string FormatVersion() {
        return Major.ToString() + StringDecoder.Decode("", 63637) + Minor.ToString() + StringDecoder.Decode("", 63637) + Build.ToString() + StringDecoder.Decode("", 63637) + Revision.ToString()
            + (!ReleaseSuffix.Equals(StringDecoder.Decode("", 57693)) ? StringDecoder.Decode("", 62625) + ReleaseSuffix + StringDecoder.Decode("", 60107) : "");
    }
}
