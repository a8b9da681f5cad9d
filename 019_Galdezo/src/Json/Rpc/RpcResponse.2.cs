/*
 * A JSON-RPC reply that echoes the request ID and carries a result or an error; each constructor
 * sets the other to null, and null members are left out of the JSON.
 */
using System;

namespace Galdezo.JSON.RPC
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    class RpcResponse
    {
        [JsonProperty(Name = "jsonrpc", Required = true)]                   public String Version                { get { return "2.0"; } } 
        [JsonProperty(Name = "result", Ignore = IgnoreCondition.WhenNull)] 
                                                                            public Object Result                 { get; private set; }
        [JsonProperty(Name = "error", Ignore = IgnoreCondition.WhenNull)]   public RpcError Error                { get; private set; }
        [JsonProperty(Name = "id", Required = true)]                        public Int32 ID                      { get; private set; }

        public RpcResponse() { }
        internal RpcResponse(RpcError error, Int32 id) { ID = id; Error =  error; Result = null; }
        /// <summary>
        /// A successful call that returned null therefore writes neither result nor error.
        /// </summary>
        internal RpcResponse(Int32 id, Object result)  { ID = id; Error =  null;  Result = result; }
    }
}
