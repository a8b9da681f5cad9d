/*
 * Builds a version string and resolves the home URL once, in the static constructor, before
 * Describe can read it.
 */
using System;

internal static class AppVersion
{
    internal const int Major = 4;
    internal const int Minor = 2;
    internal const int Build = 3735;
    internal const int Patch = 5913;

    private const string DefaultHomeUrl = "https://home.example";
    private const string ReleaseHomeUrl = "https://release.example";
    private const string HomeUnset = "unset";
    private const string HomeDefault = "default";
    private const string HomeTokenPrefix = "$";
    private const string HomeOpen = " (";
    private const string HomeClose = ")";

    internal static string ConfiguredHome = "";
    internal static string HomeUrl;

    static AppVersion()
    {
        HomeUrl = DefaultHomeUrl;

        // Blank values, "unset", "default" and any value starting with "$" (case ignored) fall
        // back to the default home URL; anything else is used exactly as given.
        if (string.IsNullOrWhiteSpace(ConfiguredHome) ||
            ConfiguredHome.Equals(HomeUnset, StringComparison.OrdinalIgnoreCase) ||
            ConfiguredHome.Equals(HomeDefault, StringComparison.OrdinalIgnoreCase) ||
            ConfiguredHome.StartsWith(HomeTokenPrefix, StringComparison.OrdinalIgnoreCase))
        {
            HomeUrl = DefaultHomeUrl;
            return;
        }

        HomeUrl = ConfiguredHome;
    }

    internal static string Describe()
    {
        // Joins the four numbers with dots, giving 4.2.3735.5913, and appends the home URL in
        // parentheses unless it equals the release home URL exactly.
        return $"{Major}.{Minor}.{Build}.{Patch}" + (!HomeUrl.Equals(ReleaseHomeUrl) ? HomeOpen + HomeUrl + HomeClose : "");
    }
}
