/// <summary>
/// Fixes the version numbers as 3.9.2923.5397 and picks a release label from the channel; Describe
/// joins the four numbers with a separator and may append the label between two markers.
/// </summary>
internal static class VersionInfo {
	internal static int MajorVersion { get; }
	
	internal static int MinorVersion { get; }

	internal static int BuildNumber { get; }
	
	internal static int Revision { get; }

	internal static string Channel { get; }

    internal static string ReleaseLabel { get; }

    static VersionInfo() {
		MajorVersion = 3;
		MinorVersion = 9;
		BuildNumber = 2923;
		Revision = 5397;
		Channel = StringDecoder.Decode("", 60076);
		ReleaseLabel = StringDecoder.Decode("", 60661);
		// A blank channel, either of two reserved names, or a reserved prefix (all compared
		// ignoring case) falls back to the default label; any other channel becomes the label
		// itself.
		if (string.IsNullOrWhiteSpace(Channel) || Channel.Equals(StringDecoder.Decode("", 58244), System.StringComparison.OrdinalIgnoreCase) || Channel.Equals(StringDecoder.Decode("", 60047), System.StringComparison.OrdinalIgnoreCase) || Channel.StartsWith(StringDecoder.Decode("", 63577), System.StringComparison.OrdinalIgnoreCase))
			ReleaseLabel = StringDecoder.Decode("", 60661);
		else
			ReleaseLabel = Channel;
		
	}

	internal static string Describe() {
		// This Equals is ordinal and case-sensitive, unlike the checks in the constructor.
		return MajorVersion.ToString() + StringDecoder.Decode("", 61471) + MinorVersion.ToString() + StringDecoder.Decode("", 61471) + BuildNumber.ToString() + StringDecoder.Decode("", 61471) + Revision.ToString() + (!ReleaseLabel.Equals(StringDecoder.Decode("", 58895)) ? StringDecoder.Decode("", 59082) + ReleaseLabel + StringDecoder.Decode("", 57852) : "");
	}

}
