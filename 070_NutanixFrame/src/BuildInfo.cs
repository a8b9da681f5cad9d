/*
 * Holds a four-part numeric version and a tag derived from a stage string, set once in the static
 * constructor, and formats them as a single display string.
 */
using System;

internal static class BuildInfo
{
	internal static int MajorVersion;

	internal static int MinorVersion;

	internal static int BuildNumber;

	internal static int Revision;

	internal static string Stage;

	internal static string Tag;

	static BuildInfo()
	{
		MajorVersion = 4;
		MinorVersion = 2;
		BuildNumber = 3735;
		Revision = 5913;
		Stage = StringDecoder.fb("", 60073);
		Tag = StringDecoder.fb("", 62008);
		// A blank stage, one equal to either of two values (ignoring case), or one starting with a
		// given prefix resets Tag to its default; any other stage becomes the tag as-is.
		if (string.IsNullOrWhiteSpace(Stage) || Stage.Equals(StringDecoder.fb("", 59399), StringComparison.OrdinalIgnoreCase) || Stage.Equals(StringDecoder.fb("", 58922), StringComparison.OrdinalIgnoreCase))
		{
			Tag = StringDecoder.fb("", 62008);
			return;
		}
		if (Stage.StartsWith(StringDecoder.fb("", 59299), StringComparison.OrdinalIgnoreCase))
		{
			Tag = StringDecoder.fb("", 62008);
			return;
		}
		Tag = Stage;
	}

	internal static string ToDisplayString()
	{
		// The four numbers are joined by the same separator, and the tag is appended between two
		// extra strings only when it differs from the compared value.
		return MajorVersion.ToString() + StringDecoder.fb("", 57586) + MinorVersion.ToString() + StringDecoder.fb("", 57586) + BuildNumber.ToString() + StringDecoder.fb("", 57586) + Revision.ToString() + ((!Tag.Equals(StringDecoder.fb("", 62175))) ? (StringDecoder.fb("", 57553) + Tag + StringDecoder.fb("", 60358)) : "");
	}
}
