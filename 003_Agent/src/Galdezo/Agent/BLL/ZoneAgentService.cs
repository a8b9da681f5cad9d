/*
 * An RPC service bound to a single zone that exposes only an echo ping, returning the caller's
 * string unchanged.
 */
using Galdezo.Agent.Rpc;
using Galdezo.Json.Rpc;

namespace Galdezo.Agent.BLL
{
    internal sealed class ZoneAgentService : RpcService, IAgent
    {
        private readonly Zone _zone;

        internal ZoneAgentService(Zone zone)
        {
            _zone = zone;
        }

        [RpcMethod]
        public string Ping(string echo)
        {
            return echo;
        }
    }
}
