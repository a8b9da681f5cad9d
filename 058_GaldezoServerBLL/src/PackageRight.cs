namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the actions checked on a package's media.
	/// </summary>
	public static class PackageRight
	{
		public const string RIGHT_CREATE = "create";
		public const string RIGHT_MODIFY = "modify";
		public const string RIGHT_DELETE = "delete";
	}
}
