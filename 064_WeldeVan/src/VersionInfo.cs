/*
 * Holds version numbers fixed in the static constructor, and FormatVersion joins them as
 * Major.Minor.Build.Revision.
 */
using System;

internal static class VersionInfo
{
	internal static int Major;
	internal static int Minor;
	internal static int Build;
	internal static int Revision;
	internal static string RawLabel;
	internal static string Suffix;
	static VersionInfo()
	{
		Major = 4;
		Minor = 2;
		Build = 3735;
		Revision = 5913;
		RawLabel = "";
		Suffix = "";
		// Suffix stays empty when RawLabel is blank, equals w2016 or w10, or starts with w11,
		// ignoring case; any other label becomes the suffix, so a label of beta would give
		// 4.2.3735.5913+beta.
		if((string.IsNullOrWhiteSpace(RawLabel) == true) || (RawLabel.Equals("w2016", StringComparison.OrdinalIgnoreCase) == true) || (RawLabel.Equals("w10", StringComparison.OrdinalIgnoreCase) == true)    || (RawLabel.StartsWith("w11", StringComparison.OrdinalIgnoreCase) == true)) {
			Suffix = "";
		} else {
			Suffix = RawLabel;
		}
	}
	internal static string FormatVersion()
	{
		return (Major.ToString()         + "."                 + Minor.ToString()         + "."                 + Build.ToString()         + "."                 + Revision.ToString()         + ((Suffix.Equals("") == false) ? "+" + Suffix + "" : ""));
	}
}
