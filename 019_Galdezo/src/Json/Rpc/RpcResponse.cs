using Galdezo.Json;

#pragma warning disable IDE0051 // Remove unused private members
namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// Represents a RPC Response.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal sealed class RpcResponse
    {
        /// <summary>
        /// Optional. this is the result of the called method.
        /// Must be null, if <see cref="Error"/> is set.
        /// </summary>
        [JsonProperty("result", Ignore = IgnoreCondition.WhenNull)]
        public object Result { get; private set; }

        /// <summary>
        /// Optional. If the method has no return value, this should be set to null.
        /// Must be null, if <see cref="Result"/> is set.
        /// </summary>
        [JsonProperty("error", Ignore = IgnoreCondition.WhenNull)]
        public RpcError Error { get; private set; }

        /// <summary>
        /// Required. Value is the id of the request.
        /// </summary>
        [JsonProperty("id", Required = true)]
        public int ID { get; private set; }

        /// <summary>
        /// [Ignored] Gets the JsonRpc version that should always be set to "2.0".
        /// </summary>
        [JsonProperty("jsonrpc", Required = true)]
        public string Version { get; } = "2.0";

        public RpcResponse() { }

        internal RpcResponse(RpcError error, int id)
        {
            ID = id;
            Error = error;
            Result = null;
        }

        internal RpcResponse(int id, object result)
        {
            ID = id;
            Error = null;
            Result = result;
        }
    }
}
