namespace Galdezo.Server.Connector
{
	/// <summary>
	/// Members without explicit values number from 0 in declaration order. Reordering or inserting
	/// members changes their numeric values.
	/// </summary>
	public enum ActionContext
	{
		Device,
		User,
		ElevatedUser,
		Server
	}
}
