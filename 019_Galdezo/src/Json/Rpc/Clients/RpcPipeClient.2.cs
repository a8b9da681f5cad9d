/*
 * Connects to a named pipe on the local machine as a JSON-RPC client, or wraps a pipe that a
 * listener has already accepted. Connect first claims the switch from disconnected to connecting.
 * A long-running task then tries the pipe up to ten times and passes the connected stream, or null
 * after the last failure, to State_AcceptConnection.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.JSON.RPC.Clients
{
    public sealed class RpcPipeClient : RpcClient
    {
        string _name;
        public string Name { get { return _name; } private set { _name = value; } }

        // hook for listener clients
        internal RpcPipeClient(Int32 id, NamedPipeServerStream pipe, RpcListener listener) : base(id, listener)
        {
            // The base constructor has already set the connecting state, so the accepted pipe
            // moves straight to connected.
            State_AcceptConnection(pipe);
        }

        public RpcPipeClient(String name) : this(name, null)
        {
        }
        
        public RpcPipeClient(String name, RpcService service) : base(service)
        {
            if (name == null)
                throw new ArgumentNullException("pipeName");

            Name = name;
        }

        public override void Connect()
        {
            // only allow a connection/socket if we are disconnected (i.e. a call to Connect is allowed)
            if (State_SwitchToConnecting() == false)
                return;

            var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            Task.Factory.StartNew(() => 
                {
                    // Each attempt waits up to 50 ms and sleeps 450 ms after a failure, so ten
                    // attempts give up after about five seconds.
                    for (int i=0;i < 10; ++i)
                    {
                        try
                        {
                            pipe.Connect(50);
                            State_AcceptConnection(pipe);
                        }
                        catch
                        {
                            Thread.Sleep(450);
                            continue;
                        }
                        return;
                    }
                    // if we've reached this point, we've failed
                    State_AcceptConnection(null);
                }, 
                TaskCreationOptions.LongRunning);
        }
    }
}
