using System.IO;

namespace Galdezo.Server.BLL.Rpc.Contracts
{
	/// <summary>
	/// A satellite as the primary server reaches it: the local RPC service plus streams over its TMB channel.
	/// </summary>
	public interface IRpcSatelliteService : IRpcLocalService
	{
		Stream Open(string type, string name);
	}
}
