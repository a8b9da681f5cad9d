/*
 * Sets fixed version numbers and a channel-derived label once, in the static constructor, and
 * GetVersionString joins them into one version string. The label comes from the channel unless the
 * channel is blank or matches certain decoded values. Callers get the label only when it differs
 * from one decoded value.
 */
using System;

internal static class VersionInfo
{
	internal static Int32 Major;
	internal static Int32 Minor;
	internal static Int32 Build;
	internal static Int32 Revision;
	internal static String Channel;
	internal static String Label;

	static VersionInfo()
	{
		Major = 3;
		Minor = 9;
		Build = 2923;
		Revision = 5397;
		Channel = StringDecoder.DecodeString("", 62475);
		Label = StringDecoder.DecodeString("", 60811);
		// A blank or matching channel keeps the decoded default label; any other channel becomes
		// the label itself.
		if (String.IsNullOrWhiteSpace(Channel) || Channel.Equals(StringDecoder.DecodeString("", 60077), StringComparison.OrdinalIgnoreCase) || Channel.Equals(StringDecoder.DecodeString("", 63393), StringComparison.OrdinalIgnoreCase) || Channel.StartsWith(StringDecoder.DecodeString("", 58992), StringComparison.OrdinalIgnoreCase))
		{
			Label = StringDecoder.DecodeString("", 60811);
			return;
		}

		Label = Channel;
	}

	internal static String GetVersionString()
	{
		// The four numbers appear in order, such as 3, 9, 2923, 5397, each pair split by the same
		// decoded separator.
		return Major.ToString() + StringDecoder.DecodeString("", 63376) + Minor.ToString() + StringDecoder.DecodeString("", 63376) + Build.ToString() + StringDecoder.DecodeString("", 63376) + Revision.ToString() + (!Label.Equals(StringDecoder.DecodeString("", 59291)) ? StringDecoder.DecodeString("", 57732) + Label + StringDecoder.DecodeString("", 61172) : "");
	}
}
