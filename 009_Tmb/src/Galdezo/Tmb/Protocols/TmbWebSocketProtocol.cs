using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Tmb.Protocols {
    /// <summary>
    /// Carries TMB frames over an open WebSocket, each send as one binary message.
    /// </summary>
    public sealed class TmbWebSocketProtocol : TmbProtocol {
        private readonly WebSocket webSocket;

        public TmbWebSocketProtocol(TmbConnectionDirection direction, WebSocket webSocket) : base(direction) {
            this.webSocket = webSocket ?? throw new ArgumentNullException(nameof(webSocket));
        }

        public override Task SendAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            return webSocket.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, cancellationToken);
        }

        public override async Task<int> ReceiveAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            while (true) {
                if (webSocket.State != WebSocketState.Open && webSocket.State != WebSocketState.CloseSent) {
                    return 0;
                }
                var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) {
                    // Answer the peer's close so both sides end.
                    if (webSocket.State == WebSocketState.CloseReceived) {
                        await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cancellationToken).ConfigureAwait(false);
                    }
                    return 0;
                }
                if (result.Count > 0) {
                    return result.Count;
                }
            }
        }

        public override async Task CloseAsync(CancellationToken cancellationToken) {
            if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived) {
                await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
