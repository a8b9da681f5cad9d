/*
 * A JSON-RPC request message whose jsonrpc member is always 2.0. Constructors without an ID build
 * notifications, whose id member is left out of the JSON.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;

namespace Galdezo.JSON.RPC
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    class RpcRequest
    {
        [JsonProperty(Name = "jsonrpc", Required = true)]                   public String Version                { get { return "2.0"; } } 
        [JsonProperty(Name = "method", Required = true)]                    public String Method                 { get; private set; }
        /// <summary>
        /// Positional arguments as an array or named ones as a dictionary; left out when null, as
        /// with Request&lt;T&gt;(method).
        /// </summary>
        [JsonProperty(Name = "params", Ignore = IgnoreCondition.WhenNull)]
                                                                            public Object Parameters             { get; private set; }
        /// <summary>
        /// Nullable so a notification can have no ID; RpcClient replies only to requests where this
        /// is set.
        /// </summary>
        [JsonProperty(Name = "id", Ignore = IgnoreCondition.WhenNull)]      public Nullable<Int32> ID            { get; private set; }

        /// <summary>
        /// Parameterless constructor used when ReadStreamAsJSON deserializes incoming calls.
        /// </summary>
        public RpcRequest() { }

        internal RpcRequest(String method, params Object[] parameters)
        {
            ID         = null;
            Method     = method;
            Parameters = parameters;
        }

        internal RpcRequest(String method, Dictionary<String, Object> parameters)
        {
            ID         = null;
            Method     = method;
            Parameters = parameters;
        }

        internal RpcRequest(Int32 id, String method, params Object[] parameters)
        {
            ID         = id;
            Method     = method;
            Parameters = parameters;
        }

        internal RpcRequest(Int32 id, String method, Dictionary<String, Object> parameters)
        {
            ID         = id;
            Method     = method;
            Parameters = parameters;
        }
    }
}
