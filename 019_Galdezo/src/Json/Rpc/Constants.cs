namespace Galdezo.Json.Rpc
{
    /// <summary>
    /// Values a JSON RPC client announces when it connects.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The JSON RPC protocol version spoken.
        /// </summary>
        public const string ProtocolVersion = "2.0";

        /// <summary>
        /// Name of the request header that carries the client's version.
        /// </summary>
        public const string HeaderVersion = "Galdezo-Client-Version";
    }
}
