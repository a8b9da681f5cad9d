using Galdezo.Json;
using System.Collections.Generic;

#pragma warning disable IDE0051 // Remove unused private members
namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// Represents a RPC Request.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal sealed class RpcRequest
    {
        /// <summary>
        /// Required. Method name to invoke.
        /// </summary>
        [JsonProperty("method", Required = true)]
        public string Method { get; private set; }

        /// <summary>
        /// Optional. Array or Map of parameters to give to Method.
        /// </summary>
        [JsonProperty("params", Ignore = IgnoreCondition.WhenNull)]
        public object Parameters { get; private set; }

        /// <summary>
        /// Optional. ID of the request and response.
        /// </summary>
        [JsonProperty("id", Ignore = IgnoreCondition.WhenNull)]
        public int? ID { get; private set; }

        /// <summary>
        /// [Ignored] Gets the JsonRpc version that should always be set to "2.0".
        /// </summary>
        [JsonProperty("jsonrpc", Required = true)]
        public string Version { get; } = "2.0";

        public RpcRequest() { }

        internal RpcRequest(string method, params object[] parameters)
        {
            Method = method;
            Parameters = parameters;
        }

        internal RpcRequest(string method, Dictionary<string, object> parameters)
        {
            Method = method;
            Parameters = parameters;
        }

        internal RpcRequest(int id, string method, params object[] parameters)
        {
            ID = id;
            Method = method;
            Parameters = parameters;
        }

        internal RpcRequest(int id, string method, Dictionary<string, object> parameters)
        {
            ID = id;
            Method = method;
            Parameters = parameters;
        }
    }
}
