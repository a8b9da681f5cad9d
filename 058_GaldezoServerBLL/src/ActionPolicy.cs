namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on reports.
	/// </summary>
	public static class ActionPolicy
	{
		public const string Read = "read";
		public const string Configure = "configure";
	}
}
