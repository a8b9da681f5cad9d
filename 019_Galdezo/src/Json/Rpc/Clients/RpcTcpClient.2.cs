using System;
using System.Net;
using System.Net.Sockets;

namespace Galdezo.JSON.RPC.Clients
{
	/// <summary>
	/// RPC Client using the TCP Protocol
	/// </summary>
	public sealed class RpcTcpClient : RpcClient
	{
		/// <summary>
		/// Gets the IP address of the remote host
		/// </summary>
		public IPAddress Address { get; private set; }
		/// <summary>
		/// Gets the port the remote host is running on
		/// </summary>
		public ushort Port { get; private set; }


		internal RpcTcpClient(int id, NetworkStream socket, RpcListener listener) : base(id, listener)
		{
			Initialize(socket);
		}
		/// <summary>
		/// Create a new instance of the <see cref="RpcTcpClient"/> type
		/// </summary>
		/// <param name="address">IP address of the remote host</param>
		/// <param name="port">Port the remote host is running on</param>
		public RpcTcpClient(IPAddress address, ushort port) : this(address, port, null) { }
		/// <summary>
		/// Create a new instance of the <see cref="RpcTcpClient"/> type
		/// </summary>
		/// <param name="address">IP address of the remote host</param>
		/// <param name="port">Port the remote host is running on</param>
		/// <param name="service">Service providing RPC methods</param>
		public RpcTcpClient(IPAddress address, ushort port, RpcService service) : base(service)
		{
			if (address is null)
				throw new ArgumentNullException("address");

			Address = address;
			Port = port;
		}

		/// <summary>
		/// Connect to the remote host
		/// </summary>
		public override void Connect()
		{
			if (!BeginConnect())
				return;
			var client = new TcpClient(Address.AddressFamily);
			client.BeginConnect(Address, Port, _Connect, client);
		}

		void _Connect(IAsyncResult result)
		{
			try
			{
				var state = result.AsyncState as TcpClient;
				try
				{
					state.EndConnect(result);
				}
				catch
				{
					Initialize(null);
					return;
				}
				Initialize(state.GetStream());
			}
			catch (Exception)
			{
				throw;
			}
		}
	}
}
