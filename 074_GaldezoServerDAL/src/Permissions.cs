namespace Galdezo.Server.DAL
{
	/// <summary>The actions an entity is asked about before it is read, created, changed or deleted.</summary>
	public static class Permissions
	{
		public const string Read = "read";
		public const string Create = "create";
		public const string Update = "update";

		/// <summary>The actions on a session.</summary>
		public static class Session
		{
			public const string Delete = "delete";
		}
	}
}
