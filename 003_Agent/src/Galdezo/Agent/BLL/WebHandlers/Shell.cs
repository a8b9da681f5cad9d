/*
 * Serves a shell JSON-RPC session over each WebSocket connection. It resolves the calling process,
 * hands it to a new AgentShellService and runs an RpcWebSocketClient that maps RPC error code
 * -20000 to AgentException.
 */
using Galdezo.Agent.Shared;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.WebServer;
using System.Threading.Tasks;

namespace Galdezo.Agent.BLL.WebHandlers;

public sealed class Shell : RequestWebSocketHandler
{
    public override bool Dynamic => false;

    public Shell() : base(StringDecoder.DecodeString("", 60858))
    {
        Session = false;
    }

    protected override System.Threading.Tasks.Task HandleRequestAsync(HttpContext httpContext)
    {
        ProcessContext processContext = ProcessAuthorization.GetCallerProcess(httpContext);

        AgentShellService shell = new(processContext);
        var client = new RpcWebSocketClient(httpContext.WebSocket!, 0, shell, new RpcClientOptions
        {
            AutoRun = false,
            Exceptions = { [-20000] = typeof(AgentException) },
            CancellationToken = httpContext.CancellationToken
        });
        // SessionHost wraps the same client that carries this connection and is assigned before
        // RunAsync starts it.
        shell.SessionHost = new ShellClient(client);
        return client.RunAsync();
    }
}
