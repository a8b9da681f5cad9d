using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when modifying deploymentss on the server.
    /// </summary>
    public static partial class Deployment
    {
        /// <summary>
        /// API 'request'.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class ModifyRequest : RequestBase
        {
            /// <summary>
            /// The deployment id.
            /// </summary>
            [Galdezo.Json.JsonProperty(Required = true)]
            public System.Guid deploymentId;

            /// <summary>
            /// New deployment name, if set must be unique on the server.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public string name;

            /// <summary>
            /// New deployment description.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public string description;

            /// <summary>
            /// If the deployment is enabled.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public bool? enabled;
        }

        /// <summary>
        /// API 'modify' call.
        /// </summary>
        /// <param name="context">Authentication context.</param>
        /// <param name="request">API 'request', used by client.</param>
        public static void Modify(ApiContext context, ModifyRequest request)
        {
            ApiRequest.Send(context, typeof(ModifyRequest).Name, request);
        }
    }
}
