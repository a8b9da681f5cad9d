/*
 * Fetches server version information from the "version" interface and parses it into nested API,
 * server and status objects.
 */
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    public static class Version
    {
        public static Response Get(ApiContext context)
        {
            // Passes a timeout of 5000 on to OpenStream, unlike Auth.SSO, which uses the default.
            // A fault in the reply throws FaultException.
            return (Response)ServerZone.SendAndParse(context, "version", null, typeof(Response), timeout: 5000);
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Response : ResponseBase
        {
            /// <summary>
            /// api and server are marked Required, while status is optional.
            /// </summary>
            [JsonProperty(Required = true)]
            public ResponseAPI api;
            [JsonProperty(Required = true)]
            public ResponseServer server;
            [JsonProperty]
            public ResponseStatus status;

            /// <summary>
            /// Server build numbers: major, minor and the version string are required, while
            /// revision, build and buildType are optional.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ResponseServer
            {
                [JsonProperty(Required = true)]
                public int major;
                [JsonProperty(Required = true)]
                public int minor;
                [JsonProperty]
                public int revision;
                [JsonProperty]
                public int build;
                [JsonProperty]
                public string buildType;
                [JsonProperty(Required = true)]
                public string version;
            }

            /// <summary>
            /// API version numbers, where revision is the only optional member.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ResponseAPI
            {
                [JsonProperty(Required = true)]
                public int major;
                [JsonProperty(Required = true)]
                public int minor;
                [JsonProperty]
                public int revision;
                [JsonProperty(Required = true)]
                public string version;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ResponseStatus
            {
                [JsonProperty]
                public string serverName;
            }
        }
    }
}
