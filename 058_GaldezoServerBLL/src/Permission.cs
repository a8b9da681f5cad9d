namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on a workspace.
	/// </summary>
	public static class Permission
	{
		public const string Read = "read";
		public const string Administer = "administer";
		public const string IssuePersonal = "issuepersonal";
	}
}
