namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// A service at one end of a JSON RPC connection, that can also call the remote end.
    /// </summary>
    public abstract class RpcEndpoint : RpcService
    {
        protected RpcEndpoint() { }

        protected RpcEndpoint(RpcClient remote) : base(remote) { }
    }
}
