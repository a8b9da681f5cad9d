namespace Galdezo.Agent.Shared;

/// <summary>
/// Indicates the response result of the <see cref="IAgent.Ping"/> method.
/// </summary>
public enum PingResult
{
    /// <summary>
    /// The client response is unknown (i.e. the pipe could not be located).
    ///
    /// If the pipe is not found <see cref="IAgent.IsOfflineSupported"/> is queried, if that is true it is available otherwise it is unknown.
    /// </summary>
    Unknown,

    /// <summary>
    /// The client is available and responded correctly.
    /// </summary>
    Available,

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
    Incompatible
}
