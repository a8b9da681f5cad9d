/*
 * Holds build version numbers and a branch, formatted as a dotted version string with an optional
 * branch suffix.
 */
using System;

internal static class Assembly_ {
    internal static int Major = 4;
    internal static int Minor = 2;
    internal static int Patch = 3735;
    internal static int Revision = 5913;
    internal static string Branch = "";
    internal static string Info = Build.String.None;

    /// <summary>
    /// Runs after the field initializers; empty, Master, Develop or Release-prefixed branches give
    /// no suffix, and any other branch becomes Info.
    /// </summary>
    static Assembly_() {
        if (string.IsNullOrWhiteSpace(Branch) || Branch.Equals(Build.String.Branch.Master, StringComparison.OrdinalIgnoreCase) || Branch.Equals(Build.String.Branch.Develop, StringComparison.OrdinalIgnoreCase)
            || Branch.StartsWith(Build.String.Branch.Release, StringComparison.OrdinalIgnoreCase))
            Info = Build.String.None;
        else
            Info = Branch;
    }

    /// <summary>
    /// With the current values this yields 4.2.3735.5913, with no suffix.
    /// </summary>
    internal static string String() => Major.ToString() + '.' + Minor.ToString() + '.' + Patch.ToString() + '.' + Revision.ToString() + (!Info.Equals(Build.String.None) ? " (" + Info + ")" : "");
}
