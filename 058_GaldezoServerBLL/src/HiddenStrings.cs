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

		// Texts of the business layer's error messages.
		internal const string InvalidZoneId = "The zone id is not valid.";
		internal const string ErrorCannotChangeParent = "The parent of a task cannot be changed.";
		internal const string ErrorChangeTaskNotExistingEntity = "A task that does not exist cannot be changed.";
		internal const string ErrorCreateTaskKnownState = "A task can only be created in a known state.";
		internal const string MissingRestoreProfileZoneName = "The restore profile names no zone.";
		internal const string UnsupportedRestoreProfileZoneOperator = "The restore profile zone operator is not supported.";
		internal const string MissingSubnetZoneName = "The subnet names no zone.";
		internal const string MissingSubnetHosts = "The subnet names no hosts.";
		internal const string UnsupportedScriptFilterPropertyType = "The property type is not supported by script filters.";
	}
}
