using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when listing deployments on the server.
    /// </summary>
    public static partial class Deployment
    {
        /// <summary>
        /// API 'request'.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class ListRequest : List.Request
        {
        }

        /// <summary>
        /// API 'response'.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
            /// <summary>
            /// The total number of matching entries.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public int count;

            /// <summary>
            /// Entries that matches the search filter.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public System.Collections.Generic.List<ListResponseEntry> deployments = new System.Collections.Generic.List<ListResponseEntry>();
        }

        /// <summary>
        /// API 'response' specific entry.
        /// </summary>
        [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
        public class ListResponseEntry
        {
            /// <summary>
            /// The deployment id.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public System.Guid deploymentId;

            /// <summary>
            /// The deployment name.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public string name;

            /// <summary>
            /// If the deployment is enabled.
            /// </summary>
            [Galdezo.Json.JsonProperty]
            public bool enabled;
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
