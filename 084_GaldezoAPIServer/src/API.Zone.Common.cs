using System;
using System.Collections.Generic; //Needed for List type.
using Galdezo.API.Common; //Needed for ApiContext type.
using Galdezo.Json; //Needed for JSON object serialization attributes.

namespace Galdezo.API.Server
{
    public static class Version
    {
        //Answer Galdezo API request for version.
        //Answers the gathered server information.
        public static Version.Response Get(ApiContext context)
        {
            return (Version.Response)ApiCall.Request(context, Encoding.StrDecrypt.decrypt("çõêïðêóöíìðï..éîöðãæõæõð", 59422), null, typeof(Version.Response), 5000);
        }

        //API response JSON for version GET.
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Response : ResponseBase
        {
            //The API compatibility.
            [JsonProperty(Required = true)]
            public ResponseAPI api;

            //The server version details.
            [JsonProperty(Required = true)]
            public ResponseServer server;

            //The server status details.
            [JsonProperty()]
            public ResponseStatus status;

            //Answer new API version response.
            public Response()
            {
                return;
            }

            //API response JSON for server details.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ResponseServer
            {
                //The major version.
                [JsonProperty(Required = true)]
                public int major;

                //The minor version.
                [JsonProperty(Required = true)]
                public int minor;

                //The revision version.
                [JsonProperty()]
                public int revision;

                //The provisioned build.
                [JsonProperty()]
                public int build;

                //The build type.
                [JsonProperty()]
                public string buildType;

                //The version as string.
                [JsonProperty(Required = true)]
                public string version;

                //Answer new server version response.
                public ResponseServer()
                {
                    return;
                }
            }

            //API response JSON for API details.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ResponseAPI
            {
                //The major version.
                [JsonProperty(Required = true)]
                public int major;

                //The minor version.
                [JsonProperty(Required = true)]
                public int minor;

                //The revision version.
                [JsonProperty()]
                public int revision;

                //The version as string.
                [JsonProperty(Required = true)]
                public string version;

                //Answer new API version response.
                public ResponseAPI()
                {
                    return;
                }
            }

            //API response JSON for server status details.
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ResponseStatus
            {
                //The name of this server.
                [JsonProperty()]
                public string serverName;

                //Answer new server status response.
                public ResponseStatus()
                {
                    return;
                }
            }
        }
    }
}
