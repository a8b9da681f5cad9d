namespace Galdezo.Server.DAL
{
	/// <summary>The actions an entity set is asked about before it is read, written or run.</summary>
	public static class Authorization
	{
		public const string READ = "read";
		public const string WRITE = "write";
		public const string EXECUTE = "execute";
	}
}
