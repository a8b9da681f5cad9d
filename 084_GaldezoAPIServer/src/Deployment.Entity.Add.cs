using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when adding an entities to a deployment on the server.
    /// </summary>
    public static partial class Deployment
    {
        /// <summary>
        /// Handle single deployment entities.
        /// </summary>
        public static partial class Entity
        {
            /// <summary>
            /// API 'request'.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class AddRequest : RequestBase
            {
                /// <summary>
                /// The deployment id where this entity should be added.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public System.Guid deploymentId;

                /// <summary>
                /// The entity identity (like a user or workstation entity) to add to the deployment.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public string identity;
            }

            /// <summary>
            /// API 'add' call.
            /// </summary>
            /// <param name="context">Authentication context.</param>
            /// <param name="request">API 'request', used by client.</param>
            public static void Add(ApiContext context, AddRequest request)
            {
                ApiRequest.Send(context, typeof(AddRequest).Name, request);
            }
        }
    }
}
