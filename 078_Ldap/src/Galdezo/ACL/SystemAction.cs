namespace Galdezo.ACL
{
	/// <summary>
	/// The generic actions the business layer authorizes on every entity (Entity.Update/Delete and the
	/// UPDATE/DELETE annotations).
	/// </summary>
	internal static class SystemAction
	{
		internal const string Edit = "UPDATE";
		internal const string Delete = "DELETE";
	}
}
