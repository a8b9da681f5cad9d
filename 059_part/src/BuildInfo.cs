/*
 * Holds the assembly's version numbers and a channel label as static values and joins them into
 * one dotted version string.
 */
using System;
[assembly: System.Reflection.AssemblyVersionAttribute("3.9.2923.5397")]
[assembly: System.Reflection.AssemblyFileVersionAttribute("3.9.2923.5397")]
[assembly: System.Reflection.AssemblyInformationalVersionAttribute("3.9.2923.5397.coura_mobile")]

internal static class BuildInfo
{
	internal static int Major { get; } = 3;
	internal static int Minor { get; } = 9;
	internal static int Build { get; } = 2923;
	internal static int Revision { get; } = 5397;
	internal static String ChannelName { get; } = "coura_mobile";
	internal static String DisplayLabel
	{
		get
		{
			String branch = ChannelName;
			// Falls back to the default label when the channel is blank, "unknown", or an
			// unexpanded build variable starting with "$(".
			branch = (String.IsNullOrWhiteSpace(branch) || branch.Equals("$(BUILD_SOURCEBRANCHNAME)", StringComparison.OrdinalIgnoreCase) ||
			branch.Equals("unknown", StringComparison.OrdinalIgnoreCase) || branch.StartsWith("$(", StringComparison.OrdinalIgnoreCase)) ? "coura_mobile" : branch;
			return branch;
		}
	}

	/// <summary>
	/// With label L this gives "3.9.2923.5397.L"; an empty label omits the last segment and its
	/// dot.
	/// </summary>
	internal static String GetVersionString()
		=> Major + "." + Minor + "." + Build + "." + Revision + (DisplayLabel != "" ? "." + DisplayLabel : "");
}
