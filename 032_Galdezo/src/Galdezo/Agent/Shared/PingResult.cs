namespace Galdezo.Agent.Shared;

/// <summary>
/// Indicates the response result of the <see cref="IAgent.Ping"/> method.
/// </summary>
public enum PingResult
{
    /// <summary>
    /// The client response is unknown (i.e. the pipe could not be located).
    ///
    /// If the pipe is not found <see cref="IAgent.IsOfflineSupported"/> is queried, if that is true it is reachable otherwise it is unknown.
    /// </summary>
    Unknown,

    /// <summary>
    /// The client is available and responded correctly.
    /// </summary>
    Success,

    /// <summary>
    /// The client is busy with another long running operation.
    /// </summary>
    Busy,

    /// <summary>
    /// The client did not respond to the request because it exeeded the timeout.
    /// </summary>
    Timeout,

    /// <summary>
    /// The client is incompatible with the library and is not able to respond to any request.
    /// </summary>
    Incompatible,

    /// <summary>
    /// The response could not be understood (i.e. a wrong echo or a server error).
    /// </summary>
    Unidentified,

    /// <summary>
    /// The other side is down or cannot be reached.
    /// </summary>
    Unavailable,

    /// <summary>
    /// The connection failed on the network.
    /// </summary>
    PunchFailedNetwork,

    /// <summary>
    /// The connection failed on its TLS handshake.
    /// </summary>
    PunchFailedSslError
}
