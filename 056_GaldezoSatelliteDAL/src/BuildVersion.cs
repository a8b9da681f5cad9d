/*
 * Holds the program's version numbers and an optional commit hash; Full joins them into one string
 * such as "4.2.3735.5913", and appends "-" plus the hash only when Hash is not empty.
 */
using System;

internal static class BuildVersion
{
    internal static Int32 Major = 4;
    internal static Int32 Minor = 2;
    internal static Int32 Build = 3735;
    internal static Int32 Revision = 5913;
    internal static String Commit = "";
    internal static String Hash = "";

    /// <summary>
    /// Runs once, before first use, so later changes to Commit never reach Hash; a blank Commit, or
    /// one that starts with "$Format:", leaves Hash empty.
    /// </summary>
    static BuildVersion()
    {
        if (string.IsNullOrWhiteSpace(Commit) ||
            Commit.Equals("$Format:%H$", StringComparison.OrdinalIgnoreCase) ||
            Commit.Equals("0000000000000000000000000000000000000000", StringComparison.OrdinalIgnoreCase))
        {
            Hash = "";
            return;
        }
        else if (Commit.StartsWith("$Format:", StringComparison.OrdinalIgnoreCase))
        {
            Hash = "";
            return;
        }

        Hash = Commit;
    }

    internal static String Full()
    {
        return Major + "." + Minor + "." + Build + "." + Revision + (!Hash.Equals("") ? "-" + Hash + "" : "");
    }
}
