namespace Galdezo.Server.BLL
{
	// Helpers of the strings the code hides from a reader (blank or encoded texts, numbered table entries).
	// Each hands the hidden value on as it is: nothing is decoded, and a bare table number stands for an empty text.

	internal static class dm
	{
		internal static string esd(string value) => value;
		internal static string esg(string value) => value;
		internal static string eso(string value) => value;
	}

	internal static class kv
	{
		internal static string elr(string value, int key) => value;
	}

	internal static class str
	{
		internal static string elr(string value, int key) => value;
	}

	internal static class Tools
	{
		internal static string doaJ(int key) => "";
	}

	internal static class I
	{
		internal static string _(string value) => value;
	}

	internal static class i18n
	{
		internal static string GetText(string value) => value;
	}

	internal static partial class Strings
	{
		internal static string elr(string value) => value;

		// Texts of the business layer's error messages; their resource is not in the tree: each hands on its key.
		internal const string InvalidZoneId = nameof(InvalidZoneId);
		internal const string ErrorCannotChangeParent = nameof(ErrorCannotChangeParent);
		internal const string ErrorChangeTaskNotExistingEntity = nameof(ErrorChangeTaskNotExistingEntity);
		internal const string ErrorCreateTaskKnownState = nameof(ErrorCreateTaskKnownState);
		internal const string MissingRestoreProfileZoneName = nameof(MissingRestoreProfileZoneName);
		internal const string UnsupportedRestoreProfileZoneOperator = nameof(UnsupportedRestoreProfileZoneOperator);
		internal const string MissingSubnetZoneName = nameof(MissingSubnetZoneName);
		internal const string MissingSubnetHosts = nameof(MissingSubnetHosts);
		internal const string UnsupportedScriptFilterPropertyType = nameof(UnsupportedScriptFilterPropertyType);
	}
}
