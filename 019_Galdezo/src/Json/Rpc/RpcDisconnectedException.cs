using System;

namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// Exception that will be thrown when the remote end disconnects from the socket.
    /// </summary>
    [Serializable]
    public class RpcDisconnectedException : RpcException
    {
        internal RpcDisconnectedException() : base(-1002, "Remote endpoint disconnected.") { }
        internal RpcDisconnectedException(Exception e) : base(-1002, "Remote endpoint disconnected.", e) { }
    }
}
