namespace Galdezo.Server.IdentitySource.Local
{
	/// <summary>
	/// The permission actions checked on a local user, named as the business layer names them on its
	/// entities (create, modify, delete).
	/// </summary>
	internal static class Bll
	{
		internal const string UserCreateAction = "create";
		internal const string UserModifyAction = "modify";
		internal const string UserDeleteAction = "delete";
	}
}
