using System;
using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Threading;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Security.AccessControl;

using Galdezo.JSON.RPC.Clients;

namespace Galdezo.JSON.RPC.Listeners
{
    public class RpcPipeListener : RpcListener
    {
        readonly PipeSecurity _pipeSecurity        = null;
        NamedPipeServerStream _server              = null;
        string _name;
        public string Name { get { return _name; } private set { _name = value; } }

        public RpcPipeListener(String pipeName) : this(pipeName, null)
        {
        }

        public RpcPipeListener(String pipeName, RpcService service) : base(service)
        {
            // on windows, automatically accept all users to make it easier to connect
            // on mono, we can just connect as root, so no need for a security rule
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                _pipeSecurity = new PipeSecurity();
                _pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                _pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Name, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            Name = pipeName;
        }

        public override void Start()
        {
            // stop service first, UNIX sockets can stay open after a 'crash' 
            Stop();

            _server = NewServer();
            _server.BeginWaitForConnection(AcceptConnection, null);
        }

        // automatically stops the service
        public override void Stop()
        {
            if (_server == null)
                return;

            // overriden Stop automatically cleans up clients - and that breaks the connection
            _server.Close();
            _server = null;

            // stop service, and close registered clients
            base.Stop();
        }

        NamedPipeServerStream NewServer()
        {
            return new NamedPipeServerStream(
                            Name, 
                            PipeDirection.InOut, 
                            NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Byte, 
                            PipeOptions.Asynchronous, 0, 0, _pipeSecurity);
        }

        void AcceptConnection(IAsyncResult e)
        {
            // acquire client, gracefully stop if dispose causes exception
            // which signifies a closed NamedPipe, and thus no more connections
            try { _server.EndWaitForConnection(e); }
            catch { return; }

            // save current pipe as variable for client, otherwise it would use the (new) swapped value
            // which is usually a NULL
            var stream = _server;

            try
            {
                _server = NewServer();
            }
            // another pipe is still pending
            catch (IOException)
            {
                Thread.Sleep(1000);
            }

            // set new NamedPipeServerStream; thereby only allowing 1 client to connect at a time
            _server.BeginWaitForConnection(AcceptConnection, null);

            new RpcPipeClient(NextID(), stream, this);
        }
    }

}
