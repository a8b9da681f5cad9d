namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on policies and servers.
	/// </summary>
	public static class PermissionActions
	{
		public const string List = "list";
		public const string Create = "create";
		public const string Edit = "edit";
		public const string Delete = "delete";
	}
}
