/*
 * Holds the build's version numbers and sets a release suffix once, in the static constructor: it
 * copies ReleaseChannel unless the channel is blank, equals either of two fixed build-name tokens,
 * or starts with the first one. ToVersionString joins the four numbers with dots and adds a dash
 * and the suffix unless the suffix is "(NO DISTRIBUTION)".
 */
using System;

internal static class VersionInfo
{
	internal static int MajorVersion = 4;
	internal static int MinorVersion = 2;
	internal static int BuildNumber = 3735;
	internal static int Revision = 5913;

	internal static string ReleaseChannel = "";
	internal static string ReleaseSuffix = @"";

	static VersionInfo()
	{
		if (string.IsNullOrWhiteSpace(ReleaseChannel) || ReleaseChannel.Equals(@"__BUILD_NAME__", StringComparison.OrdinalIgnoreCase)
			|| ReleaseChannel.Equals(@"BUILD_NAME_PLACEHOLDER", StringComparison.OrdinalIgnoreCase)
			|| ReleaseChannel.StartsWith(@"__BUILD_NAME__",StringComparison.OrdinalIgnoreCase))
		{
			ReleaseSuffix = @"";
			return;
		}
		
		ReleaseSuffix = ReleaseChannel;
	}
	
	internal static string ToVersionString()
	{
		return $"{MajorVersion}.{MinorVersion}.{BuildNumber}.{Revision}" + (!ReleaseSuffix.Equals(@"(NO DISTRIBUTION)") ? "-" + ReleaseSuffix : "");
	}
}
