namespace Galdezo.Json.Rpc
{
	/// <summary>
	/// List of RPC error codes
	/// </summary>
	public enum RpcErrorCode
	{
		/// <summary>
		/// The response timed-out.
		/// </summary>
		Timeout = -1000,
		/// <summary>
		/// Remote host threw an error
		/// </summary>
		Remote = -1001,
		/// <summary>
		/// This client has been disconnected
		/// </summary>
		Disconnected = -1002,

		ParseError = -32700,
		InvalidRequest = -32600,
		MethodNotFound = -32601,
		InvalidParams = -32602,
		InternalError = -32603
	}
}
