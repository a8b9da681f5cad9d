/*
 * Exposes get, set and test calls for mail server settings over Rpc, and each call names its
 * endpoint through Strings.Get by number. Get sends an empty request and returns the current
 * settings. Set sends changes through Rpc.Execute and returns nothing. Test sends a recipient plus
 * connection settings and gets back only a task Guid.
 */
using System;
using System.Linq;
using Galdezo.API.Common;
using Galdezo.Json;
namespace Galdezo.API.Server
{
    public static class MailServer
    {
        public static GetResponse Get(ApiContext context, GetRequest request)
        {
            return (GetResponse)Rpc.Call(context, Strings.Get("", 58509), request, typeof(GetResponse), null);
        }

        public static void Set(ApiContext context, SetRequest request)
        {
            Rpc.Execute(context, Strings.Get("", 61847), request, null);
        }

        public static TestResponse Test(ApiContext context, TestRequest request)
        {
            return (TestResponse)Rpc.Call(context, Strings.Get("", 58479), request, typeof(TestResponse), null);
        }

        /// <summary>
        /// Has no fields of its own beyond those of RequestBase.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class GetResponse : ResponseBase
        {
            [JsonProperty]
            public bool enabled;
            [JsonProperty]
            public string server;
            [JsonProperty]
            public int port;
            [JsonProperty]
            public string username;
            [JsonProperty]
            public string password;
            [JsonProperty]
            public string from;
            [JsonProperty]
            public bool secure;
        }
        /// <summary>
        /// Unlike in GetResponse, every field is nullable, so a request can leave any setting null
        /// rather than sending a default such as false or 0.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class SetRequest : RequestBase
        {
            [JsonProperty]
            public bool? enabled;
            [JsonProperty]
            public string server;
            [JsonProperty]
            public int? port;
            [JsonProperty]
            public string username;
            [JsonProperty]
            public string password;
            [JsonProperty]
            public string from;
            [JsonProperty]
            public bool? secure;
        }
        /// <summary>
        /// Mirrors SetRequest without enabled and adds the to address; its connection fields are
        /// nullable, as in SetRequest.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class TestRequest : RequestBase
        {
            [JsonProperty]
            public string to;
            [JsonProperty]
            public string server;
            [JsonProperty]
            public int? port;
            [JsonProperty]
            public string username;
            [JsonProperty]
            public string password;
            [JsonProperty]
            public string from;
            [JsonProperty]
            public bool? secure;
        }
        [JsonObject(MemberSerialization.OptIn)]
        public class TestResponse : ResponseBase
        {
            /// <summary>
            /// Holds only a Guid that identifies the test task, so the test's outcome is not part
            /// of this response.
            /// </summary>
            [JsonProperty]
            public Guid taskId;
        }
    }
}
