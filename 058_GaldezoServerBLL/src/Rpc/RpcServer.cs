namespace Galdezo.Server.BLL.Rpc
{
	using global::System.Threading;
	using Cache;
	using Json.Rpc;
	using Galdezo.DAL;

	/// <summary>
	/// Represents a RPC connection to a server.
	/// </summary>
	public class RpcServer : RpcService
	{
		/// <summary>
		/// The cache scope of the current execution.
		/// </summary>
		private static readonly AsyncLocal<CacheScope> Scope = new AsyncLocal<CacheScope>();

		/// <summary>
		/// Gets the connection state.
		/// </summary>
		internal RpcConnectionState State => this.Remote.State;

		/// <summary>
		/// Gets the connection direction.
		/// </summary>
		internal RpcConnectionDirection Direction => this.Remote.Direction;

		/// <summary>
		/// Initialize a new instance of the <see cref="RpcServer"/> class.
		/// </summary>
		protected RpcServer()
		{
		}

		/// <summary>
		/// Initialize a new instance of the <see cref="RpcServer"/> class.
		/// </summary>
		/// <param name="remote">The remote service.</param>
		protected RpcServer(RpcClient remote)
			: base(remote)
		{
		}

		/// <summary>
		/// Pre-executes the service.
		/// </summary>
		/// <param name="method">The current method.</param>
		protected override void PreExecute(string method)
		{
			RpcServer.Scope.Value = new CacheScope(CacheBehavior.Default, CacheAccess.Read, QueryOptions.None);
		}

		/// <summary>
		/// Post-executes the service.
		/// </summary>
		/// <param name="method">The current method.</param>
		protected override void PostExecute(string method)
		{
			RpcServer.Scope.Value?.Dispose();
			RpcServer.Scope.Value = null;
		}
	}
}
