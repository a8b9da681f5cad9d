using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Galdezo.Json.Rpc.Clients
{
    /// <summary>
    /// Represents a JSON RPC client that uses a TCP connection to a server.
    /// </summary>
    public sealed class RpcTcpClient : RpcClientStream
    {
        /// <summary>
        /// Gets the address to or from which traffic is being received.
        /// Use IPAddress.Any to listen on all interfaces and IPv6Any to listen on all IPv6 interfaces.
        /// </summary>
        public IPAddress Address { get; private set; }

        /// <summary>
        /// Gets the port to which or from which traffic is being sent or received.
        /// </summary>
        public ushort Port { get; private set; }

        internal RpcTcpClient(int ConnectID, RpcListener Listener) : base(ConnectID, Listener) { }

        /// <summary>
        /// Initializes a new RPC TCP client with the address and port to connect to.
        /// </summary>
        /// <param name="address">Remote address to connect to.</param>
        /// <param name="port">Remote port to connect to.</param>
        public RpcTcpClient(IPAddress address, ushort port, RpcClientOptions options = null) : this(address, port, null, options) { }

        /// <summary>
        /// Initializes a new RPC TCP client with the address and port to connect to and a service instance that will process incoming requests.
        /// </summary>
        /// <param name="address">Remote address to connect to.</param>
        /// <param name="port">Remote port to connect to.</param>
        /// <param name="service">Service instance that will handle the incoming requests and invoke the requested methods.</param>
        public RpcTcpClient(IPAddress address, ushort port, RpcService service, RpcClientOptions options = null) : base(service, options)
        {
            Address = address ?? throw new ArgumentNullException("Server address to connect 'null' given.");
            Port = port;
        }

        /// <inheritdoc/>
        public override void Connect(int timeout = -1)
        {
            if (!StartConnecting())
                return;
            TcpClient client = new TcpClient(Address.AddressFamily);
            client.BeginConnect(Address, Port, ConnectCallback, client);
        }

        internal override void Connect(Stream stream) => OnConnected(stream);

        private void ConnectCallback(IAsyncResult ar)
        {
            var client = ar.AsyncState as TcpClient;
            try
            {
                client.EndConnect(ar);
            }
            catch
            {
                OnConnected(null);
                return;
            }
            OnConnected(client.Connected ? client.GetStream() : null);
        }
    }
}
