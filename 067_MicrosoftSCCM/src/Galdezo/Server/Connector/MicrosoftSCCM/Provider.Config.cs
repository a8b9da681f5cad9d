using Galdezo.Json;

namespace Galdezo.Server.Connector.MicrosoftSCCM
{
    /// <summary>
    /// Provider
    /// </summary>
    public partial class Provider : ConnectorPush<Provider.Config>
    {
        /// <summary>
        /// Configuration
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Config
        {
            /// <summary>
            /// Server address
            /// </summary>
            [JsonProperty(Required = true)]
            internal string address;

            /// <summary>
            /// Authentication (leave username blank to use default credentials)
            /// </summary>
            [JsonProperty(Required = false)]
            internal string username;
            [JsonProperty(Required = false, Transform = true)]
            internal string password;

            /// <summary>
            /// Site code
            /// </summary>
            [JsonProperty(Required = true)]
            internal string siteCode;

            /// <summary>
            /// Content path
            /// </summary>
            [JsonProperty(Required = true)]
            internal string contentPath;

            /// <summary>
            /// Assembly path
            /// </summary>
            [JsonProperty(Required = true)]
            internal string assemblyPath;

            /// <summary>
            /// Language
            /// </summary>
            [JsonProperty(Required = true)]
            internal string language = global::StringResolver.GetString("", 60720);

            /// <summary>
            /// Application folder
            /// </summary>
            [JsonProperty]
            internal string applicationFolder = "";
        }
    }
}
