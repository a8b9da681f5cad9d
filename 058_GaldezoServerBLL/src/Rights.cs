namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on filters and filter sets.
	/// </summary>
	public static class Rights
	{
		public const string Read = "read";
		public const string Add = "add";
		public const string Manage = "manage";
		public const string Remove = "remove";
	}
}
