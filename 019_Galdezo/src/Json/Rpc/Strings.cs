namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// The messages of the JSON RPC errors. Their resource is not in the tree: each hands on its key.
    /// </summary>
    internal static class Strings
    {
        internal const string Rpc_ErrMsg_Timeout = nameof(Rpc_ErrMsg_Timeout);
        internal const string Rpc_ErrMsg_Disconnected = nameof(Rpc_ErrMsg_Disconnected);
        internal const string Rpc_ErrMsg_ServiceShutdown = nameof(Rpc_ErrMsg_ServiceShutdown);
        internal const string Rpc_ErrMsg_ParseError = nameof(Rpc_ErrMsg_ParseError);
        internal const string Rpc_ErrMsg_InvalidRequest = nameof(Rpc_ErrMsg_InvalidRequest);
        internal const string Rpc_ErrMsg_NonexistentMethod = nameof(Rpc_ErrMsg_NonexistentMethod);
        internal const string Rpc_ErrMsg_InvalidParameters = nameof(Rpc_ErrMsg_InvalidParameters);
        internal const string Rpc_ErrMsg_Internal = nameof(Rpc_ErrMsg_Internal);
        internal const string Rpc_MethodNotFound = nameof(Rpc_MethodNotFound);
        internal const string Rpc_Disposed = nameof(Rpc_Disposed);
        internal const string Rpc_ParsingResponseFailed = nameof(Rpc_ParsingResponseFailed);
        internal const string Rpc_TimeoutExpired = nameof(Rpc_TimeoutExpired);
    }
}
