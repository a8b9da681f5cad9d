using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when moving packages from a deployments on the server.
    /// </summary>
    public static partial class Deployment
    {
        /// <summary>
        /// Handle single deployment package.
        /// </summary>
        public static partial class Package
        {
            /// <summary>
            /// API 'request'.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class MoveRequest : RequestBase
            {
                /// <summary>
                /// The package instance deployment id.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public System.Guid deploymentPackageId;

                /// <summary>
                /// Move the package to a new position.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public int position;
            }

            /// <summary>
            /// API 'move' call.
            /// </summary>
            /// <param name="context">Authentication context.</param>
            /// <param name="request">API 'request', used by client.</param>
            public static void Move(ApiContext context, MoveRequest request)
            {
                ApiRequest.Send(context, typeof(MoveRequest).Name, request);
            }
        }
    }
}
