/// <summary>
/// Holds fixed version numbers and sets a display tag in the static constructor. An empty or
/// whitespace suffix, or one that matches certain markers, keeps the default tag, and any other
/// suffix becomes the tag. FormatVersion joins the four numbers with a separator and adds the tag
/// inside delimiters only when it differs from one given value.
/// </summary>
internal static class VersionInfo {
    internal static int Major;
    internal static int Minor;
    internal static int Build;
    internal static int Revision;
    internal static string Suffix;
    internal static string Tag;
    static VersionInfo() {
        Major = 4;
        Minor = 2;
        Build = 3735;
        Revision = 5913;
        Suffix = "";
        Tag = StringLookup.dh("", 62987);
        if (string.IsNullOrWhiteSpace(Suffix) || Suffix.Equals(StringLookup.dh("", 62709), System.StringComparison.OrdinalIgnoreCase) || Suffix.Equals(StringLookup.dh("", 58200), System.StringComparison.OrdinalIgnoreCase) || Suffix.StartsWith(StringLookup.dh("", 57565), System.StringComparison.OrdinalIgnoreCase)) {
            Tag = StringLookup.dh("", 62987);
            return;
        }
        Tag = Suffix;
    }
    internal static string FormatVersion() {
        return Major.ToString() + StringLookup.dh("", 60183) + Minor.ToString() + StringLookup.dh("", 60183) + Build.ToString() + StringLookup.dh("", 60183) + Revision.ToString() + (!Tag.Equals(StringLookup.dh("", 59807)) ? StringLookup.dh("", 61219) + Tag + StringLookup.dh("", 61142) : "");
    }
}
