namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on deployments, after the REST operation that asks for them.
	/// </summary>
	public static class RestOperationVerb
	{
		public const string CREATE = "create";
		public const string PUT = "update";
		public const string DELETE = "delete";
	}
}
