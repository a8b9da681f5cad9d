using System;
using System.IO;

namespace Galdezo.Json.Rpc.Clients
{
    /// <summary>
    /// Represents a JSON RPC client that uses a stream that has been provided by the user already open to communicate with a local or remote client respectively server.
    /// </summary>
    public sealed class RpcStreamClient : RpcClientStream
    {
        private readonly RpcConnectionDirection direction;

        /// <summary>
        /// Direction of the supplied stream, different directions change the ID counter ordering for request ids.
        /// </summary>
        public override RpcConnectionDirection Direction => direction;

        /// <summary>
        /// Initializes a new RPC local stream client with the already open stream, RPC service instance and client options.
        /// </summary>
        /// <param name="direction">Defines the direction of the stream, following requests are ordered by which side has initialized the connection.</param>
        /// <param name="stream">Open stream object to communicate with the remote end.</param>
        /// <param name="service">RPC service instance that handles incoming JSON RPC requests.</param>
        /// <param name="options">Options that define the behavior off the RPC client.</param>
        public RpcStreamClient(RpcConnectionDirection direction, Stream stream, RpcService service, RpcClientOptions options = null) : base(stream, service, options) => this.direction = direction;

        // Client is already connected.
        internal override void Connect(Stream stream) => throw new NotSupportedException();
        // Stream is already initialized and connected.
        public override void Connect(int timeout = -1) => throw new NotSupportedException();
    }
}
