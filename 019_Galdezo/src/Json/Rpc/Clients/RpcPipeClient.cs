using System.IO;
using System.IO.Pipes;

namespace Galdezo.Json.Rpc.Clients
{
    /// <summary>
    /// Represents a JSON RPC client that uses a local pipe (Named Pipe) to connect to a server.
    /// </summary>
    public sealed class RpcPipeClient : RpcClientStream
    {
        /// <summary>
        /// Gets name of this pipe.
        /// </summary>
        public string Name { get; private set; }

        internal RpcPipeClient(int ConnectID, RpcListener Listener) : base(ConnectID, Listener) { }

        /// <summary>
        /// Initializes a new RPC pipe client with the local pipe name to connect to.
        /// </summary>
        /// <param name="name">Name of the local pipe.</param>
        public RpcPipeClient(string name) : this(name, null, null) { }

        /// <summary>
        /// Initializes a new RPC pipe client with the local pipe name to connect to and a service instance that will process incoming requests.
        /// </summary>
        /// <param name="name">Name of the local pipe.</param>
        /// <param name="service">Service instance that will handle the incoming requests and invoke the requested methods.</param>
        public RpcPipeClient(string name, RpcService service, RpcClientOptions options = null) : base(service, options) => Name = name;

        /// <inheritdoc/>
        public override void Connect(int timeout = -1)
        {
            if (!StartConnecting())
                return;
            var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(timeout);
            }
            catch
            {
                OnConnected(null);
                return;
            }
            OnConnected(pipe);
        }

        internal override void Connect(Stream stream) => OnConnected(stream);
    }
}
