/*
 * Abstract base for server-side RPC services that exposes its remote client's connection state and
 * direction within the assembly.
 */
using Galdezo.Json.Rpc;

namespace Galdezo.Satellite.BLL.Rpc
{
    public abstract class RpcServer : RpcService
    {
        internal RpcConnectionState ConnectionState => Remote.State;
        internal RpcConnectionDirection ConnectionDirection => Remote.Direction;

        protected RpcServer() { }

        protected RpcServer(RpcClient remote) : base(remote) { }
    }
}
