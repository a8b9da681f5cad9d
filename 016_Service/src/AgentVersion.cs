/// <summary>
/// Holds the agent's version numbers and label as static fields that the static constructor fills
/// once. The constructor keeps a default decoded label when RawLabel is blank, equals either of two
/// decoded values or starts with a third, and otherwise uses RawLabel as is. FormatVersion joins
/// Major, Minor, Build and Revision with one decoded separator, then appends the label between two
/// decoded strings unless it equals a further decoded value.
/// </summary>
internal static class AgentVersion
{
	internal static int Major;
	internal static int Minor;
	internal static int Build;
	internal static int Revision;
	internal static string RawLabel;
	internal static string Label;

	static AgentVersion()
	{
		Major = 4;
		Minor = 2;
		Build = 3735;
		Revision = 5913;
		RawLabel = "";
		Label = ResourceStrings.Decode("", 63236);

		if (String.IsNullOrWhiteSpace(RawLabel) || RawLabel.Equals(ResourceStrings.Decode("", 57828), StringComparison.OrdinalIgnoreCase) || RawLabel.Equals(ResourceStrings.Decode("", 58003), StringComparison.OrdinalIgnoreCase) || RawLabel.StartsWith(ResourceStrings.Decode("", 58514), StringComparison.OrdinalIgnoreCase))
		{
			Label = ResourceStrings.Decode("", 63236);
			return;
		}

		Label = RawLabel;
	}

	internal static string FormatVersion()
	{
		var suffix = !Label.Equals(ResourceStrings.Decode("", 61750)) ? ResourceStrings.Decode("", 61390) + Label + ResourceStrings.Decode("", 58907) : "";

		return Major.ToString() + ResourceStrings.Decode("", 59632) + Minor.ToString() + ResourceStrings.Decode("", 59632) + Build.ToString() + ResourceStrings.Decode("", 59632) + Revision.ToString() + suffix;
	}
}
