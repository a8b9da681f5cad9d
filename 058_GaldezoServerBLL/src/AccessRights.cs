namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on package snapshots and identity providers.
	/// </summary>
	public static class AccessRights
	{
		public const string Read = "read";
		public const string Create = "create";
		public const string Update = "update";
		public const string Delete = "delete";
		public const string Publish = "publish";
		public const string Archive = "archive";
		public const string RetroModification = "retromodification";
	}
}
