using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when adding deploymentss to the server.
    /// </summary>
    public static partial class Deployment
    {
        /// <summary>
        /// API 'request'.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
            /// <summary>
            /// The deployment name. Must be unique on the server.
            /// </summary>
            [Galdezo.Json.JsonProperty(Required = true)]
            public string name;

            /// <summary>
            /// Optional deployment description.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public string description;

            /// <summary>
            /// If the deployment is enabled.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public bool enabled = true;
        }

        /// <summary>
        /// API 'response'.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            /// <summary>
            /// The id of the deployment.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public System.Guid deploymentId;
        }

        /// <summary>
        /// API 'add' call.
        /// </summary>
        /// <param name="context">Authentication context.</param>
        /// <param name="request">API 'request', used by client.</param>
        /// <returns>API 'response', received by client.</returns>
        public static AddResponse Add(ApiContext context, AddRequest request)
        {
            return (AddResponse)ApiRequest.Call(context, typeof(AddRequest).Name, request, typeof(AddResponse));
        }
    }
}
