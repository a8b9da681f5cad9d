using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when deleting a specific deployments on the server.
    /// </summary>
    public static partial class Deployment
    {
        /// <summary>
        /// API 'request'.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            /// <summary>
            /// The deployment id to remove.
            /// </summary>
            [Galdezo.Json.JsonProperty(Required = true)]
            public System.Guid deploymentId;
        }

        /// <summary>
        /// API 'remove' call.
        /// </summary>
        /// <param name="context">Authentication context.</param>
        /// <param name="request">API 'request', used by client.</param>
        public static void Remove(ApiContext context, RemoveRequest request)
        {
            ApiRequest.Send(context, typeof(RemoveRequest).Name, request);
        }
    }
}
