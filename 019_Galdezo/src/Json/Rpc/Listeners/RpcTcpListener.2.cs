/*
 * Accepts TCP connections on an address and port, binding all addresses when only a port is given,
 * and wraps each accepted connection in an RpcTcpClient with a new connection ID. Start discards
 * any previous listener. The accept callback then re-arms itself once per connection until the
 * listener is stopped.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Galdezo.JSON.RPC.Listeners
{
    public class RpcTcpListener : RpcListener
    {
        TcpListener _server                   = null;
        IPAddress _address                    = null;
        UInt16 _port                          = 0;
        public IPAddress Address { get { return _address; } private set { _address = value; } }
        public UInt16 Port { get { return _port; } private set { _port = value; } }

        public RpcTcpListener(UInt16 port) : this(IPAddress.Any, port, null)
        {
        }

        public RpcTcpListener(IPAddress address, UInt16 port) : this(address, port, null)
        {
        }

        public RpcTcpListener(IPAddress address, UInt16 port, RpcService service) : base(service)
        {
            Address = address;
            Port = port;
        }

        public override void Start()
        {
            // stop service if running
            Stop();

            // start listener
            _server = new TcpListener(Address, Port);
            // Up to 100 connections may wait in the backlog before being accepted.
            _server.Start(100);
            _server.BeginAcceptTcpClient(AcceptClient, null);
        }

        public override void Stop()
        {
            if (_server == null)
                return;

            // Only the listening socket is closed here; clients already accepted are not
            // disconnected by this method.
            _server.Stop();
            _server = null;
        }

        void AcceptClient(IAsyncResult e)
        {
            // acquire client, gracefully stop if dispose causes exception
            // which signifies a closed listener, and thus no more connections
            TcpClient client;
            try
            {
                client = _server.EndAcceptTcpClient(e);
                // The next accept is armed before the client is built, so a failing client
                // construction does not end the accept loop.
                _server.BeginAcceptTcpClient(AcceptClient, null);
            }
            catch
            {
                return;
            }

            // accept a new client
            try
            {
                new Clients.RpcTcpClient(NextID(), client.GetStream(), this);
            }
            catch
            {   // silently drop clients
            }
        }

    }

}
