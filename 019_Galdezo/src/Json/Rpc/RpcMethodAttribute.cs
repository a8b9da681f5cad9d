using System;

namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// Marks an RpcService method as RPC callable.
    /// By default the method name without it's namespace is the RPC method name.
    /// Both can be altered by assigning a prefix to the service method or a custom name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RpcMethodAttribute : Attribute
    {
        internal string MethodName;
        internal string MethodPrefix;

        /// <summary>
        /// Gets or sets custom name for this method.
        /// If this is unused or null the method name without it's namespace is used for the JSON RPC call.
        /// </summary>
        public string Name
        {
            get => MethodName;
            set => MethodName = value;
        }
        /// <summary>
        /// Gets or sets the prefix for the JSON RPC method name.
        /// </summary>
        public string Prefix
        {
            get => MethodPrefix;
            set => MethodPrefix = value;
        }

    }
}
