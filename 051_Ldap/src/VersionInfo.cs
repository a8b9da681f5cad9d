/*
 * Builds the version string from fixed number parts plus an optional label taken from the build
 * stage.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Galdezo.Ldap;

static class VersionInfo {
    internal static readonly int Major = 3;
    internal static readonly int Minor = 9;
    internal static readonly int Build = 2923;
    internal static readonly int Revision = 5397;
    internal static readonly string Stage = @"";
    internal static string Label = @"";

    static VersionInfo() {
        // Blank, develop, no-selective-replication and feature/ stages get no label; any other
        // stage becomes the label.
        if (string.IsNullOrWhiteSpace(Stage) || Stage.Equals(@"develop", StringComparison.OrdinalIgnoreCase) || Stage.Equals(@"no-selective-replication", StringComparison.OrdinalIgnoreCase) || Stage.StartsWith(@"feature/", StringComparison.OrdinalIgnoreCase)) {
            Label = @"";
        } else {
            Label = Stage;
        }
    }

    /// <summary>
    /// For example, a label of "rc" gives "3.9.2923.5397 (rc)"; an empty label drops the
    /// parenthesised part.
    /// </summary>
    internal static string Describe() => Major + @"." + Minor + @"." + Build + @"." + Revision + (!Label.Equals("") ? @" (" + Label + @")" : "");

}
