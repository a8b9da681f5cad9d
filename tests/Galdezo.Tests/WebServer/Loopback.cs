using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Galdezo.WebServer;

namespace Galdezo.Tests
{
    // Connections on 127.0.0.1 that the tests of several assemblies share.
    internal static class Loopback
    {
        private sealed class TestListener : Listener
        {
            public TestListener(ushort port) : base("127.0.0.1", port) { }
        }

        // A handler that answers every path under its prefix through the given function.
        public sealed class Handler(string prefix, Func<HttpContext, Task> handle) : RequestHandlerAsync(prefix)
        {
            public override bool Dynamic => true;
            public override bool Match(string path) => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            protected override Task HandleRequestAsync(HttpContext httpContext) => handle(httpContext);
        }

        // A port on 127.0.0.1 that is free now (another listener may take it before it is bound).
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // An HttpListener started on a free port, and its address.
        public static (HttpListener, string) Listen()
        {
            var address = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            return (listener, address);
        }

        // A web listener on a free port that runs the handler, and a client pointed at it.
        public static async Task<(Listener, HttpClient)> StartAsync(RequestHandlerAsync handler)
        {
            ushort port = (ushort)FreePort();
            var listener = new TestListener(port);
            listener.RegisterHandler(handler);
            _ = listener.Start();
            while (!listener.IsListening)
                await Task.Delay(10);
            return (listener, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") });
        }

        // The two ends of one TCP connection: (client, server).
        public static async Task<(TcpClient, TcpClient)> TcpAsync()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            var accept = listener.AcceptTcpClientAsync();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = await accept;
            listener.Stop();
            return (client, server);
        }
    }
}
