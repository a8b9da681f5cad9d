using System;

namespace Galdezo.JSON.RPC
{
    public abstract class RpcService
    {
        // used to bridge the gap to x-thread flow inside a x-thread method
        [ThreadStatic]
        internal static RpcClient Call = null;
        readonly RpcClient _client = null;

        /// <summary>
        /// Should only be used while executing an RPC-method
        /// </summary>
        protected RpcClient Remote { get { return Call ?? _client; } }

        public RpcService() { }

        public RpcService(RpcClient remote)
        {
            _client = remote;
        }
    }
}
