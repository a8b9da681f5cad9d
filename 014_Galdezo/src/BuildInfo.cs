/// <summary>
/// Holds the four version numbers and an optional suffix, and joins them into a dotted version
/// string. The static constructor settles Suffix from RawSuffix before GetVersionString reads it.
/// </summary>
internal static class BuildInfo
{
    internal static int Major = 4;
    internal static int Minor = 2;
    internal static int Build = 3735;
    internal static int Revision = 5913;
    internal static string RawSuffix = "";
    internal static string Suffix = j.cz("", 61517);

    static BuildInfo()
    {
        // A blank RawSuffix, one equal to either of two j.cz values, or one starting with a third,
        // all compared case-insensitively, falls back to the default Suffix.
        if (string.IsNullOrWhiteSpace(RawSuffix) || RawSuffix.Equals(j.cz("", 61462), System.StringComparison.OrdinalIgnoreCase) || RawSuffix.Equals(j.cz("", 63200), System.StringComparison.OrdinalIgnoreCase) || RawSuffix.StartsWith(j.cz("", 61817), System.StringComparison.OrdinalIgnoreCase))
        {
            Suffix = j.cz("", 61517);
        }
        else
        {
            Suffix = RawSuffix;
        }
    }

    internal static string GetVersionString()
    {
        // The suffix is wrapped in two j.cz strings and left out entirely when Suffix equals the
        // j.cz value.
        return Major.ToString() + j.cz("", 62295) + Minor.ToString() + j.cz("", 62295) + Build.ToString() + j.cz("", 62295) + Revision.ToString() + (!Suffix.Equals(j.cz("", 62092)) ? j.cz("", 60008) + Suffix + j.cz("", 63303) : "");
    }
}
