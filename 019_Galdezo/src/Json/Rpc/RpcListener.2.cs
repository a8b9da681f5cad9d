/*
 * Keeps the registry of accepted clients for a transport listener. Subclasses take IDs from
 * NextID, each accepted client registers itself and receives the listener's Timeout, and
 * Disconnect removes it again. Stop disconnects every registered client.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace Galdezo.JSON.RPC
{
    public abstract class RpcListener
    {
        readonly Dictionary<Int32, RpcClient> _clients     = new Dictionary<Int32, RpcClient>();
        volatile Int32 _idCounter                              = 0;
        internal readonly RpcInterface Interface;
        Int32 timeout = 60000;

        internal RpcListener(RpcService service)
        {
            Interface = new RpcInterface(service);
        }
        public abstract void Start();

        public virtual void Stop()
        {
            List<RpcClient> copyOfClients;
            // Disconnect unregisters each client from _clients, so the loop runs over a copy taken
            // under the lock.
            lock(_clients)
                copyOfClients = _clients.Values.ToList();
            
            foreach (var client in copyOfClients)
                client.Disconnect();
        }

        public Int32 Timeout { get { return timeout; } set { timeout = value; } }

        /// <summary>
        /// Atomic, so the first ID is 1 and concurrent accepts never share one.
        /// </summary>
        protected Int32 NextID() { return Interlocked.Increment(ref _idCounter); }

        internal void RegisterClient(RpcClient client)
        {
            // Copied once, so later changes to the listener's Timeout do not reach clients already
            // registered.
            client.Timeout = Timeout;

            var id = client.ConnectionID;
            lock (_clients)
                _clients.Add(id, client);
        }

        internal void UnregisterClient(RpcClient client)
        {
            var id = client.ConnectionID;
            lock (_clients)
                _clients.Remove(id);
        }
    }
}
