/// <summary>
/// Lists a connection's states: not connected, attempting, or established.
/// </summary>
internal enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected
}
