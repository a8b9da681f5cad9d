namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on devices.
	/// </summary>
	public static class EntityRight
	{
		public const string GET = "get";
		public const string LIST = "list";
		public const string CREATE = "create";
		public const string UPDATE = "update";
	}
}
