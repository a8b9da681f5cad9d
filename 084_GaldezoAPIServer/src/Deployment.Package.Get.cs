using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when getting a specific deployments package from the server.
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
            public class GetRequest : RequestBase
            {
                /// <summary>
                /// The package instance deployment id.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public System.Guid deploymentPackageId;
            }

            /// <summary>
            /// API 'response'.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class GetResponse : ResponseBase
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

                /// <summary>
                /// Operator used on the list of filter sets.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public FilterSetOperator filterSetOperator;

                /// <summary>
                /// Array of filter sets.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<GetResponseFilterSet> filterSets = new System.Collections.Generic.List<GetResponseFilterSet>();
            }

            /// <summary>
            /// API 'response' filter set instance.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class GetResponseFilterSet
            {
                /// <summary>
                /// List of filters in filter set.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<GetResponseFilter> filters = new System.Collections.Generic.List<GetResponseFilter>();
            }

            /// <summary>
            /// API 'response' filter instance.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class GetResponseFilter
            {
                /// <summary>
                /// Filter plugin type name.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public string type;

                /// <summary>
                /// Value of filter, this is interpreted by the filter plugin.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public string value;

                /// <summary>
                /// Extra filter data blob.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public string data;

                /// <summary>
                /// Filter operator.
                /// </summary>
                [Galdezo.Json.JsonProperty(Name = "operator")]
                public int filterOperator;

                /// <summary>
                /// List of attributes to pass down to the filter provider.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<GetResponseAttribute> attributes = new System.Collections.Generic.List<GetResponseAttribute>();
            }

            /// <summary>
            /// API 'response' filter attribute instance.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class GetResponseAttribute
            {
                /// <summary>
                /// The attribute name of the id in a link attribute.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public string name;

                /// <summary>
                /// Attribute type.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public string type;

                /// <summary>
                /// If this is a link attribute, this is the namespace id of the entity being linked.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Guid? link;

                /// <summary>
                /// Attribute data value.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.Dictionary<string, object> data;

                /// <summary>
                /// Collection of retrieved entity properties.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.Dictionary<string, object> entity = null;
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
}
