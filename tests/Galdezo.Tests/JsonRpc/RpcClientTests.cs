using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Galdezo.Json.Rpc;
using Galdezo.Json;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Json.Rpc.Listeners;
using Xunit;

namespace Galdezo.Tests.JsonRpc
{
    public class RpcClientTests
    {
        public sealed class DeniedException : RpcRemoteException
        {
            public DeniedException(string message) : base(-20000, message) { }
            public DeniedException(RpcError error) : base(error) { }
        }

        private sealed class Service : RpcService
        {
            internal readonly TaskCompletionSource<string> Noted = new TaskCompletionSource<string>();

            [RpcMethod]
            public int Add(int a, int b = 10) => a + b;

            [RpcMethod(Name = "echo", Prefix = "text")]
            public async Task<string> EchoAsync(string value)
            {
                await Task.Yield();
                return value + "!";
            }

            [RpcMethod]
            public void Note(string text) => Noted.TrySetResult(text);

            [RpcMethod]
            public void Deny() => throw new DeniedException("not allowed");

            [RpcMethod]
            public void Crash() => throw new InvalidOperationException("boom");

            // Calls back the end that called it, on the same connection.
            [RpcMethod]
            public int Twice(int value) => Remote.Request<int>("Add", value, value);
        }

        [Fact]
        public async Task WebSocketCallNotificationAndErrors()
        {
            var (c, s) = await Loopback.TcpAsync();
            var service = new Service();
            var server = new RpcWebSocketClient(WebSocket.CreateFromStream(s.GetStream(), true, null, TimeSpan.Zero), 0, service, new RpcClientOptions { AutoRun = false });
            var serverRun = server.RunAsync();
            var client = new RpcWebSocketClient(WebSocket.CreateFromStream(c.GetStream(), false, null, TimeSpan.Zero), RpcConnectionDirection.Outgoing, null, new RpcClientOptions
            {
                Exceptions = { [-20000] = typeof(DeniedException) }
            });
            Assert.Equal(RpcConnectionState.Connected, client.State);

            Assert.Equal(5, client.Request<int>("Add", new Dictionary<string, object> { { "a", 2 }, { "b", 3 } }));
            Assert.Equal(12, await client.RequestAsync<int>("Add", new Dictionary<string, object> { { "a", 2 } }));
            Assert.Equal("hi!", client.Request<string>("text.echo", "hi"));

            client.Notify("Note", "seen");
            Assert.Equal("seen", await service.Noted.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            var denied = Assert.Throws<DeniedException>(() => client.Request<object>("Deny"));
            Assert.Equal("not allowed", denied.Message);
            var crash = Assert.Throws<RpcRemoteException>(() => client.Request<object>("Crash"));
            Assert.Equal((-32603, "boom"), (crash.Code, crash.Message));
            Assert.Equal(-32601, Assert.Throws<RpcRemoteException>(() => client.Request<object>("Missing")).Code);

            await client.DisconnectAsync();
            await serverRun.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(RpcConnectionState.Disconnected, server.State);
            Assert.Throws<RpcDisconnectedException>(() => client.Request<int>("Add", 1, 2));
        }

        [Fact]
        public async Task StreamClientsServeEachOther()
        {
            var (c, s) = await Loopback.TcpAsync();
            var server = new RpcStreamClient(RpcConnectionDirection.Incoming, s.GetStream(), new Service());
            var client = new RpcStreamClient(RpcConnectionDirection.Outgoing, c.GetStream(), new Service());
            client.Timeout = 5000;

            Assert.Equal(14, client.Request<int>("Twice", 7));
            Assert.Equal(3, await server.RequestAsync<int>("Add", 1, 2));

            client.Disconnect();
            Assert.Equal(RpcConnectionState.Disconnected, client.State);
            Assert.Throws<RpcDisconnectedException>(() => client.Request<int>("Add", 1, 2));
        }

        [Fact]
        public async Task NotifyWithoutParametersSendsNone()
        {
            var (c, s) = await Loopback.TcpAsync();
            var client = new RpcStreamClient(RpcConnectionDirection.Outgoing, c.GetStream(), null);

            client.Notify("Ping");
            var sent = (Dictionary<string, object>)JsonSerializer.FromStream(s.GetStream());
            Assert.Equal("Ping", sent["method"]);
            Assert.False(sent.ContainsKey("params"));
        }

        [Fact]
        public async Task ReplyToNoPendingCallIsSkipped()
        {
            var (c, s) = await Loopback.TcpAsync();
            var client = new RpcStreamClient(RpcConnectionDirection.Outgoing, c.GetStream(), null);
            client.Timeout = 5000;

            var call = client.RequestAsync<int>("Add", 1, 2);
            var request = (Dictionary<string, object>)JsonSerializer.FromStream(s.GetStream());
            var writer = new StreamWriter(s.GetStream()) { AutoFlush = true };
            writer.Write("{\"jsonrpc\":\"2.0\",\"id\":999,\"result\":0}");   // late reply to a call given up on
            writer.Write("{\"jsonrpc\":\"2.0\",\"id\":" + request["id"] + ",\"result\":3}");
            Assert.Equal(3, await call);
        }

        [Fact]
        public void StoppedPipeListenerTakesNoConnections()
        {
            var name = "galdezo-test-" + Guid.NewGuid().ToString("N");
            var listener = new RpcPipeListener(name, new Service());
            listener.Start();
            listener.Stop();

            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            Assert.Throws<TimeoutException>(() => pipe.Connect(1000));
        }
    }
}
