namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on identity sources.
	/// </summary>
	public static class Operation
	{
		public const string Read = "read";
	}
}
