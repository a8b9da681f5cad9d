/*
 * Holds the fixed four-part version number and derives an optional text suffix from the branch
 * label. The static constructor keeps the label as the suffix only when it is a real value, not an
 * unsubstituted build placeholder.
 */
using System;

static class BuildInfo
{
    internal const Int32 Major = 4;
    internal const Int32 Minor = 2;
    internal const Int32 Build = 3735;
    internal const Int32 Revision = 5913;
    internal static string Label = "";
    internal static string Suffix = "";

    static BuildInfo()
    {
        Suffix = "";

        // The suffix is taken only when the label is non-blank, matches neither of the two
        // placeholder tokens and does not start with the module-branch token; every other case
        // leaves it empty.
        if (!string.IsNullOrWhiteSpace(BuildInfo.Label) && !BuildInfo.Label.Equals("$(KAYTUM_BRANCH)", StringComparison.OrdinalIgnoreCase) && !BuildInfo.Label.Equals("$(KAYTUM_OFFICIAL_BRANCH_NAME)", StringComparison.OrdinalIgnoreCase))
        {
            if (!BuildInfo.Label.StartsWith("$(MODULE_BRANCH", StringComparison.OrdinalIgnoreCase))
            {
                BuildInfo.Suffix = BuildInfo.Label;
                return;
            }
        }

        BuildInfo.Suffix = "";
    }

    internal static string ToVersionString()
    {
        // With an empty suffix this gives "4.2.3735.5913"; a suffix "x" gives "4.2.3735.5913 x".
        return $"{BuildInfo.Major}.{BuildInfo.Minor}.{BuildInfo.Build}.{BuildInfo.Revision}{(Suffix != $"" ? $" {Suffix}" : String.Empty)}";
    }
}
