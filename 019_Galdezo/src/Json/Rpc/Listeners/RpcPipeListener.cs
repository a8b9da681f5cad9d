using Galdezo.Json.Rpc.Clients;
using System;
using System.IO.Pipes;

namespace Galdezo.Json.Rpc.Listeners
{
    /// <summary>
    /// Represents a JSON RPC listener that accepts requests via local pipe (Named Pipe) connections.
    /// </summary>
    public sealed class RpcPipeListener : RpcListener
    {
        private NamedPipeServerStream Pipe;

        /// <summary>
        /// Gets the name of this pipe.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Initializes a new RPC local pipe listener with a pipe name and a service instance that will process incoming requests.
        /// </summary>
        /// <param name="name">Name of the pipe that will be used for listening.</param>
        /// <param name="service">Service instance that will handle the incoming requests and invoke the requested methods.</param>
        public RpcPipeListener(string name, RpcService service) : base(service) => Name = name;

        /// <inheritdoc/>
        public override void Start()
        {
            Stop();
            Pipe = new NamedPipeServerStream(pipeName: Name,
                                             direction: PipeDirection.InOut,
                                             maxNumberOfServerInstances: 128,
                                             transmissionMode: PipeTransmissionMode.Byte,
                                             options: PipeOptions.Asynchronous);
            Pipe.BeginWaitForConnection(CONNECT, Pipe);
        }

        /// <inheritdoc/>
        public override void Stop()
        {
            if (Pipe == null)
                return;
            Pipe.Close();
            base.Stop();
            Pipe = null;
        }

        private void CONNECT(IAsyncResult ar)
        {
            var stream = (NamedPipeServerStream)ar.AsyncState;
            try
            {
                stream.EndWaitForConnection(ar);
            }
            catch { return; }
            try
            {
                Pipe = new NamedPipeServerStream(pipeName: Name,
                                                 direction: PipeDirection.InOut,
                                                 maxNumberOfServerInstances: -1,
                                                 transmissionMode: PipeTransmissionMode.Byte,
                                                 options: PipeOptions.Asynchronous);
                Pipe.BeginWaitForConnection(CONNECT, Pipe);
            }
            catch { return; }
            if (stream == null)
                return;
            try
            {
                var client = new RpcPipeClient(ConnectID: NextID(), Listener: this);
                Register(client);
                try
                {
                    client.Connect(stream);
                }
                catch
                {
                    try
                    {
                        stream.Close();
                    }
                    catch
                    { }
                    Disconnect(client);
                    throw;
                }
            }
            catch { }
        }
    }
}
