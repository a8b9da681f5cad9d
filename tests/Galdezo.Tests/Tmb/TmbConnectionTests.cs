using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Tmb;
using Galdezo.Tmb.Protocols;
using Xunit;

namespace Galdezo.Tests.Tmb
{
    public class TmbConnectionTests
    {
        // One WebSocket over a loopback TCP connection: (outgoing client side, incoming server side).
        private static async Task<(WebSocket, WebSocket)> LoopbackAsync()
        {
            var (client, server) = await Loopback.TcpAsync();
            return (WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero),
                    WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.Zero));
        }

        private static async Task<(TmbConnection, TmbConnection)> ConnectAsync(TmbConnectionOptions incomingOptions = null)
        {
            var (outgoing, incoming) = await LoopbackAsync();
            var server = TmbConnection.CreateAsync(new TmbWebSocketProtocol(TmbConnectionDirection.Incoming, incoming), incomingOptions, CancellationToken.None);
            var client = await TmbConnection.CreateAsync(new TmbWebSocketProtocol(TmbConnectionDirection.Outgoing, outgoing), CancellationToken.None);
            return (client, await server);
        }

        private static async Task<string> ReadAsync(Stream stream, int length)
        {
            var buffer = new byte[length];
            var read = 0;
            using (var cts = new CancellationTokenSource(5000))
                while (read < length)
                {
                    var n = await stream.ReadAsync(buffer, read, length - read, cts.Token);
                    if (n == 0) break;
                    read += n;
                }
            return Encoding.UTF8.GetString(buffer, 0, read);
        }

        private static Task WriteAsync(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        [Fact]
        public async Task TwoChannelsAreMultiplexedOverOneWebSocket()
        {
            var (client, server) = await ConnectAsync();
            Assert.Equal(1, client.ProtocolVersion);

            var waitA = server.CreateChannelAsync("a", CancellationToken.None);
            var waitB = server.CreateChannelAsync("b", CancellationToken.None);
            var clientA = await client.GetChannelAsync("a", 1, CancellationToken.None);
            var clientB = await client.GetChannelAsync("b", 3, CancellationToken.None);
            var serverA = await waitA;
            var serverB = await waitB;

            // Outgoing side owns odd ids, and each side sees the same id for a channel.
            Assert.Equal(1, clientA.Id & 1);
            Assert.Equal(clientA.Id, serverA.Id);
            Assert.Equal(clientB.Id, serverB.Id);
            Assert.NotEqual(clientA.Id, clientB.Id);

            await WriteAsync(clientA.Stream, "to server on a");
            await WriteAsync(clientB.Stream, "to server on b");
            await WriteAsync(serverB.Stream, "to client on b");
            await WriteAsync(serverA.Stream, "to client on a");

            Assert.Equal("to server on a", await ReadAsync(serverA.Stream, 14));
            Assert.Equal("to server on b", await ReadAsync(serverB.Stream, 14));
            Assert.Equal("to client on a", await ReadAsync(clientA.Stream, 14));
            Assert.Equal("to client on b", await ReadAsync(clientB.Stream, 14));

            // Closing one end closes the channel on the other end too; the other channel lives on.
            clientA.Close();
            Assert.Equal("", await ReadAsync(serverA.Stream, 1));
            Assert.Equal(TmbChannelState.Closed, serverA.State);
            await WriteAsync(serverB.Stream, "still");
            Assert.Equal("still", await ReadAsync(clientB.Stream, 5));

            await client.CloseAsync();
        }

        [Fact]
        public async Task BadHandshakeHeaderGivesNullAndTerminate()
        {
            var (outgoing, incoming) = await LoopbackAsync();
            var server = TmbConnection.CreateAsync(new TmbWebSocketProtocol(TmbConnectionDirection.Incoming, incoming), CancellationToken.None);
            // Seven header bytes whose command byte (0) is no TmbCommand.
            await outgoing.SendAsync(new ArraySegment<byte>(new byte[TmbFrame.HeaderLength]), WebSocketMessageType.Binary, true, CancellationToken.None);

            Assert.Null(await server);
            var reply = new byte[16];
            var received = await outgoing.ReceiveAsync(new ArraySegment<byte>(reply), CancellationToken.None);
            Assert.Equal(TmbFrame.HeaderLength, received.Count);
            Assert.Equal((byte)TmbCommand.Terminate, reply[0]);
        }

        private sealed class Provider : TmbChannelProvider
        {
            public override Stream Create(TmbConnection connection, string type, string name)
            {
                return name == "known" ? new MemoryStream(Encoding.UTF8.GetBytes("content of " + type)) : null;
            }
        }

        [Fact]
        public async Task ProviderServesKnownChannelsAndRefusedOnesTimeOut()
        {
            var (client, server) = await ConnectAsync(new TmbConnectionOptions { ChannelProvider = new Provider() });

            var channel = await client.GetChannelAsync("content", "known", 1, CancellationToken.None);
            Assert.Equal("content of content", await ReadAsync(channel.Stream, 100));

            await Assert.ThrowsAsync<TimeoutException>(() => client.GetChannelAsync("content", "unknown", 1, CancellationToken.None, 500));

            await client.CloseAsync();
        }
    }
}
