namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// Which side opened a JSON RPC connection.
    /// </summary>
    public enum RpcConnectionDirection
    {
        /// <summary>
        /// The remote end connected to this side.
        /// </summary>
        Incoming = 0,
        /// <summary>
        /// This side connected to the remote end.
        /// </summary>
        Outgoing = 1
    }
}
