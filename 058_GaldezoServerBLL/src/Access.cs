namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on contents.
	/// </summary>
	public static class Access
	{
		public const string Edit = "edit";
		public const string Delete = "delete";
	}
}
