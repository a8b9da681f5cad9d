using System.Threading;

namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// Implements a class that provides methods which can be remotely called via JSON RPC.
    /// </summary>
    public abstract class RpcService
    {
        internal static AsyncLocal<RpcClient> Async = new AsyncLocal<RpcClient>();
        private readonly RpcClient Client;

        /// <summary>
        /// Gets the RpcClient instance that called the current method.
        /// </summary>
        protected RpcClient Remote => Client ?? Async.Value;

        /// <summary>
        /// Constructs a new RpcService instance.
        /// </summary>
        protected RpcService() { }

        /// <summary>
        /// Constructs a new RpcService instance for the specified remote end.
        /// </summary>
        /// <param name="remote">Client instance that has invoked the method calls.</param>
        protected RpcService(RpcClient remote) => Client = remote;

        /// <summary>
        /// Executes before the invokation of all RPC methods on this service instance and before the PostExecute method is called.
        /// </summary>
        /// <param name="method">The JSON RPC method name that is about to be called.</param>
        protected internal virtual void PreExecute(string method) { }

        /// <summary>
        /// Executes after the invokation of all RPC methods on this service instance and after the PreExecute method is called.
        /// This method will be executed even if the invoked method throws an exception.
        /// </summary>
        /// <param name="method">The JSON RPC method name that just have been called.</param>
        protected internal virtual void PostExecute(string method) { }
    }
}
