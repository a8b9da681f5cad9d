namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on settings.
	/// </summary>
	public static class AuthorizationMethod
	{
		public const string Enumerate = "enumerate";
		public const string Manage = "manage";
		public const string Delete = "delete";
	}
}
