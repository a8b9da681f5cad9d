using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when listing deployment entities on the server.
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
            public class ListRequest : RequestBase
            {
                /// <summary>
                /// The deployment id to list the entities of.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public System.Guid deploymentId;

                /// <summary>
                /// Skip the first n entries in the list of result.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public int? skip;

                /// <summary>
                /// Limit the amount of returned entries in the list of result.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public int? take;
            }

            /// <summary>
            /// API 'response'.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ListResponse : ResponseBase
            {
                /// <summary>
                /// Entries that matches the search filter.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<ListResponseEntry> entities = new System.Collections.Generic.List<ListResponseEntry>();
            }

            /// <summary>
            /// API 'response' specific entry.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                /// <summary>
                /// The entity identity (user or workstation ref).
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public JsonIdentityBase identity;
            }

            /// <summary>
            /// API 'list' call.
            /// </summary>
            /// <param name="context">Authentication context.</param>
            /// <param name="request">API 'request', used by client.</param>
            /// <returns>API 'response', received by client.</returns>
            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return (ListResponse)ApiRequest.Call(context, typeof(ListRequest).Name, request, typeof(ListResponse));
            }
        }
    }
}
