using Galdezo.Json.Rpc.Clients;
using System;
using System.Net;
using System.Net.Sockets;

namespace Galdezo.Json.Rpc.Listeners
{
    /// <summary>
    /// Represents a JSON RPC listener that accepts requests via TCP connections.
    /// </summary>
    public sealed class RpcTcpListener : RpcListener
    {
        private TcpListener Listener;

        /// <summary>
        /// Gets the address where the listener is accepting connections.
        /// Use IPAddress.Any to listen on all interfaces and IPv6Any to listen on all IPv6 interfaces.
        /// </summary>
        public IPAddress Address { get; private set; }

        /// <summary>
        /// Gets the port this listener is accepting connections on.
        /// </summary>
        public ushort Port { get; private set; }

        /// <summary>
        /// Initializes a new TCP RPC listener with the port to accept connection at and a service instance that will process incoming requests.
        /// </summary>
        /// <param name="port">The port on all interfaces to accept connections to this listener.</param>
        /// <param name="service">Service instance that will handle the incoming requests and invoke the requested methods.</param>
        public RpcTcpListener(IPAddress address, ushort port, RpcService service) : base(service)
        {
            Address = address;
            Port = port;
        }

        /// <inheritdoc/>
        public override void Start()
        {
            Stop();
            Listener = new TcpListener(Address, Port);
            Listener.Start(100);
            Listener.BeginAcceptTcpClient(CONNECT, null);
        }

        /// <inheritdoc/>
        public override void Stop()
        {
            if (Listener == null)
                return;
            Listener.Stop();
            base.Stop();
            Listener = null;
        }

        private void CONNECT(IAsyncResult ar)
        {
            TcpClient client = null;
            try
            {
                client = Listener.EndAcceptTcpClient(ar);
            }
            catch { }
            try
            {
                Listener.BeginAcceptTcpClient(CONNECT, null);
            }
            catch { return; }
            if (client == null)
                return;
            try
            {
                var rpc = new RpcTcpClient(ConnectID: NextID(), Listener: this);
                Register(rpc);
                try
                {
                    rpc.Connect(client.GetStream());
                }
                catch
                {
                    try
                    {
                        client.Close();
                    }
                    catch { }
                    Disconnect(rpc);
                    throw;
                }
            }
            catch { }
        }
    }
}
