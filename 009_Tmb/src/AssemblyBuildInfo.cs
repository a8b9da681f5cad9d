/// <summary>
/// Holds version numbers and a build type, all set once in the static constructor, and formats them
/// as a dotted version string that adds the type in parentheses unless it is Release.
/// </summary>
internal static class AssemblyBuildInfo {
	internal static int Major;
	internal static int Minor;
	internal static int Revision;
	internal static int Build;
	internal static string Branch;
	internal static string Type;

	static AssemblyBuildInfo() {
		Major = 4;
		Minor = 2;
		Revision = 3735;
		Build = 5913;
		Branch = "";

		Type = "Release";
		// An empty, master, develop or release/ branch counts as Release; any other branch name
		// becomes the type.
		if (string.IsNullOrWhiteSpace(Branch) || Branch.Equals("master", System.StringComparison.OrdinalIgnoreCase) || Branch.Equals("develop", System.StringComparison.OrdinalIgnoreCase) || Branch.StartsWith("release/", System.StringComparison.OrdinalIgnoreCase))
			Type = "Release";
		else
			Type = Branch;
	}

	internal static string GetFullString() {
		return Major.ToString() + "." + Minor.ToString() + "." + Revision.ToString() + "." + Build.ToString() + (Type.Equals("Release") ? "" : " (" + Type + ")");
	}
}
