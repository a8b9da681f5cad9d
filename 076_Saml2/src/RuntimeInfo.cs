/*
 * Holds a fixed four-part version and a branch label read from GitSingleton.BranchDetails, all set
 * once by the static constructor. BuildSignature joins the version parts with dots. It appends
 * "+resolved_raw" only when the resolved label differs from the raw one.
 */
using System;
using Galdezo.Cache;
using Galdezo.Logger;

internal static class RuntimeInfo
{
    #region Variables

    internal static Int32 Major;

    internal static Int32 Minor;

    internal static Int32 Build;

    internal static Int32 Revision;

    internal static String ResolvedValue;

    internal static String RawValue;

    #endregion

    #region Constructor

    /// <summary>
    /// Static constructor for RuntimeInfo class.
    /// </summary>
    static RuntimeInfo()
    {
        Major = 3;

        Minor = 9;

        Build = 2923;

        Revision = 5397;

        // ResolvedValue is cleared for a blank label, for "head" or "master" in any case, or for
        // anything starting with "origin/". Otherwise it copies RawValue.
        RawValue = GitSingleton.BranchDetails;

        ResolvedValue = "";

        Boolean isInternalBuildVersion = String.IsNullOrWhiteSpace(RawValue)
            || RawValue.Equals("head", StringComparison.OrdinalIgnoreCase)
            || RawValue.Equals("master", StringComparison.OrdinalIgnoreCase);
        
        if (isInternalBuildVersion || RawValue.StartsWith("origin/", StringComparison.OrdinalIgnoreCase))
            ResolvedValue = "";
        else
            ResolvedValue = RawValue;
    }

    #endregion

    #region AssemblyInformational Version

    /// <summary>
    /// Return the assembly informational version string
    /// </summary>
    /// <returns>Returns the assembly informational version</returns>
    internal static String BuildSignature()
    {
        // For example, raw "feature-x" resolves to itself and gives "3.9.2923.5397". Raw "master"
        // resolves to "" and gives "3.9.2923.5397+_master".
        return String.Concat(Major, ".", Minor, ".", Build, ".", Revision, 
                ResolvedValue.Equals(RawValue) ? "" :
                "+" + ResolvedValue + "_" + RawValue);
    }

    #endregion
}
