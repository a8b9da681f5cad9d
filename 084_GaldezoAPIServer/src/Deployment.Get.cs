using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when retrieving a specific deployments from the server.
    /// </summary>
    public static partial class Deployment
    {
        /// <summary>
        /// API 'request'.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
            /// <summary>
            /// The deployment id.
            /// </summary>
            [Galdezo.Json.JsonProperty(Required = true)]
            public System.Guid deploymentId;
        }

        /// <summary>
        /// API 'response'.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class GetResponse : ResponseBase
        {
            /// <summary>
            /// The deployment name.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public string name;

            /// <summary>
            /// The deployment description.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public string description;

            /// <summary>
            /// If the deployment is enabled.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public bool enabled;
        }

        /// <summary>
        /// API 'get' call.
        /// </summary>
        /// <param name="context">Authentication context.</param>
        /// <param name="request">API 'request', used by client.</param>
        /// <returns>API 'response', received by client.</returns>
        public static GetResponse Get(ApiContext context, GetRequest request)
        {
            return (GetResponse)ApiRequest.Call(context, typeof(GetRequest).Name, request, typeof(GetResponse));
        }
    }
}
