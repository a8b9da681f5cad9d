namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Types of the actions the business layer creates itself (deployment and personal package actions).
	/// </summary>
	public static class ActionTypes
	{
		public const string Package = "package";
		public const string Install = "install";
		public const string Launch = "launch";
		public const string Uninstall = "uninstall";
		public const string Browser = "browser";
		public const string Process = "process";
	}
}
