namespace Galdezo.Server.DAL
{
	/// <summary>The types of the package rows that are not published packages.</summary>
	public static class PackageType
	{
		public const string Deployment = "deployment";
		public const string Path = "path";
		public const string Uri = "uri";
	}
}
