namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on personal packages.
	/// </summary>
	public static class AuthorizationOperationType
	{
		public const string Retrieve = "read";
		public const string List = "list";
		public const string Create = "create";
		public const string Update = "update";
	}
}
