namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// The state of a JSON RPC connection.
    /// </summary>
    public enum RpcConnectionState
    {
        Connected = 0,
        Connecting = 1,
        Disconnected = 2,
        Disconnecting = 3
    }
}
