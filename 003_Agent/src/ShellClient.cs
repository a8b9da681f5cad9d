/*
 * Implements IShellClient by sending each call as a JSON-RPC request through the RpcClient given
 * at construction.
 */
using Galdezo.Agent.Shared;
using Galdezo.Json.Rpc;
using System.Collections.Generic;
using System.Net.WebSockets;

internal sealed class ShellClient : IShellClient
{
	private readonly RpcClient rpc;
	internal ShellClient(RpcClient rpc)
	{
		this.rpc = rpc;
	}

	/// <summary>
	/// Start the user host.
	/// </summary>
	public bool StartUserHost(OperatingMode mode)
	{
		var parameters = new Dictionary<string, object>()
		{
			{ "mode", mode }
		};
		// Sends the mode under "mode" and returns the boolean reply.
		return this.rpc.Request<bool>("shell/hostuser/start", parameters);
	}
}
