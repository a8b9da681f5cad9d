namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// The messages of the JSON RPC errors.
    /// </summary>
    internal static class Strings
    {
        internal const string Rpc_ErrMsg_Timeout = "The response timed out.";
        internal const string Rpc_ErrMsg_Disconnected = "The remote end has disconnected.";
        internal const string Rpc_ErrMsg_ServiceShutdown = "The service has shut down.";
        internal const string Rpc_ErrMsg_ParseError = "Parse error.";
        internal const string Rpc_ErrMsg_InvalidRequest = "Invalid request.";
        internal const string Rpc_ErrMsg_NonexistentMethod = "Method not found.";
        internal const string Rpc_ErrMsg_InvalidParameters = "Invalid argument given for parameter '{0}'.";
        internal const string Rpc_ErrMsg_Internal = "Internal error.";
        internal const string Rpc_MethodNotFound = "Method '{0}' was not found.";
        internal const string Rpc_Disposed = "Unable to reconnect while disconnecting.";
        internal const string Rpc_ParsingResponseFailed = "The response from the remote end could not be parsed.";
        internal const string Rpc_TimeoutExpired = "Did not receive a response for call with ID '{0}'.";
    }
}
