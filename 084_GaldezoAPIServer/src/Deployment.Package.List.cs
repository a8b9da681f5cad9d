using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when listing packages from a deployments on the server.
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
            public class ListRequest : RequestBase
            {
                /// <summary>
                /// The deployment id to list packages of.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public System.Guid deploymentId;
            }

            /// <summary>
            /// API 'response'.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ListResponse : ResponseBase
            {
                /// <summary>
                /// List of packages in the deployment.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<ListResponseEntry> packages = new System.Collections.Generic.List<ListResponseEntry>();
            }

            /// <summary>
            /// API 'response' specific entry.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                /// <summary>
                /// The package instance deployment id.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Guid deploymentPackageId;

                /// <summary>
                /// The assigned deployment id.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Guid deploymentId;

                /// <summary>
                /// The deployed package id, this this a clone of the original package.
                /// If the original package changes after a deployment, the deployed package isn't updated.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Guid packageId;

                /// <summary>
                /// The deployment package position within the deployment package set.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public int position;

                /// <summary>
                /// Ignore error from execution.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public bool ignoreError;

                /// <summary>
                /// Deployment package state.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public bool enabled;

                /// <summary>
                /// The type of action set, this decides when the action set will get executed.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public ActionSetType actionSetType;

                /// <summary>
                /// The deployed package name, this is the same value as the original package at the time of deployment.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public string name;

                /// <summary>
                /// The deployed package icon, this is the same value as the original package at the time of deployment.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Guid? icon;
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
