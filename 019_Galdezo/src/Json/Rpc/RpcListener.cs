using Galdezo.Json.Rpc.Clients;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// Represents a listener that accepts JSON RPC connections and listens for requests.
    /// </summary>
    public abstract class RpcListener
    {
        private readonly Dictionary<int, RpcClient> Clients = new Dictionary<int, RpcClient>(4);
        private volatile int currentID = 0;
        internal readonly Dictionary<int, Type> ErrorTypes = new Dictionary<int, Type>(4);
        private readonly CancellationTokenSource Finish = new CancellationTokenSource();
        internal readonly CancellationToken FinishToken;
        internal readonly RpcServiceHandler Invoker;
        private int timeout = 60000;

        internal RpcListener(RpcService service)
        {
            Invoker = new RpcServiceHandler(service);
            FinishToken = Finish.Token;
        }

        /// <summary>
        /// Registers a new exception type for remote RPC Error exception handling.
        /// </summary>
        /// <param name="error">
        /// The error code that the exception should be mapped to.
        /// This is the value of the "code" member in the JSON RPC error object.
        /// </param>
        /// <param name="type">Type of the exception that should be thrown on the client side when this exception happens.
        /// This type must have a public constructor with no parameters.
        /// An instance of this type is always created without the constructor beeing called and all properties explicitely initialized after.
        /// </param>
        /// <returns>Returns true if the error and exception type is registered. Returns false if this error code is already mapped to an exception type.</returns>
        public bool RegisterError(int error, Type type)
        {
            try
            {
                ErrorTypes.Add(error, type);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the listener and enables it to accept connections.
        /// Clients connecting to this listener will be able to call methods in the RpcService instance supplied to the constructor.
        /// Calling this method reinitializes all listeners to listen after stopped them first.
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Stops the listener from accepting connections and listening for requests.
        /// Invoking this method will stop all listeners and disconnect all established connections.
        /// </summary>
        public virtual void Stop()
        {
            List<RpcClient> clients;
            lock (Clients)
            {
                clients = Clients.Values.ToList();
            }
            foreach (RpcClient client in clients)
                try
                {
                    client.Disconnect();
                }
                catch { }
            Finish.Cancel();
        }

        /// <summary>
        /// The time in milliseconds after which an RPC call will abort and throw a RpcTimeoutException.
        /// Any time-out value >= 0 will be respected, including 0 and int.MaxValue.
        /// Set to Timeout.Infinite to prevent any time-outs but this might result in forver blocking threads when a request did not arrive at the server.
        /// </summary>
        public int Timeout
        {
            get => timeout;
            set => timeout = value;
        }

        // interlocked atomic increment integer value and return new value
        /// <summary>
        /// Generates a new unique connection id.
        /// </summary>
        /// <returns>The generated connection id.</returns>
        protected int NextID() => Interlocked.Increment(ref currentID);

        /// <summary>
        /// Registers a client with the listener so the listener is aware of all clients and set up can cancel time-outs of all clients.
        /// After registering the client can be used to send and accept RPC calls.
        /// It can be disconnected by calling the Disconnect() method or internals.
        /// </summary>
        /// <param name="client">The client to register with this listener.</param>
        protected void Register(RpcClient client)
        {
            client.Timeout = Timeout;
            var id = client.ConnectionID;
            lock (Clients)
                Clients.Add(id, client);
        }

        internal void Disconnect(RpcClient client)
        {
            var id = client.ConnectionID;
            lock (Clients)
                Clients.Remove(id);
        }
    }
}
