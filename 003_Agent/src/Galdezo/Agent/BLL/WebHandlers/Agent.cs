/*
 * Accepts WebSocket connections and serves JSON-RPC over each one. Per request it resolves the
 * calling process, binds a new AgentRpcService to an RpcWebSocketClient and runs that client. A
 * separate AgentRpcService, created once in the static constructor, is published through the
 * shared Agent holder.
 */
using Galdezo.Agent.Shared;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.WebServer;
using System.Threading.Tasks;

namespace Galdezo.Agent.BLL.WebHandlers;

// ReSharper disable once InconsistentNaming
public sealed class Agent : RequestWebSocketHandler
{
    private static readonly AgentRpcService sharedInstance;

    static Agent()
    {
        Galdezo.Agent.Shared.Agent.Instance = (IAgent)(sharedInstance = new AgentRpcService());
        Galdezo.Agent.Shared.Agent.Context = default;
    }

    public override bool Dynamic => false;

    public Agent()
        : base(StringDecoder.DecodeString("", 61045))
    {
        Session = false;
    }

    protected override System.Threading.Tasks.Task HandleRequestAsync(HttpContext httpContext)
    {
        ProcessContext processContext = ProcessAuthorization.GetCallerProcess(httpContext);
        AgentRpcService agent = new ();
        // RPC error code -20000 is mapped to AgentException, and the request's cancellation token
        // is passed to the client.
        var client = new RpcWebSocketClient(httpContext.WebSocket!, 0, agent, new RpcClientOptions{
            AutoRun = false,
            Exceptions = { [-20000] = typeof(AgentException) },
            CancellationToken = httpContext.CancellationToken
        });

        // UserHost is set before RunAsync starts the client, pairing this connection's service
        // with its caller.
        agent.UserHost = new UserHost(client, processContext);
        return client.RunAsync();
    }
}
