using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when adding packages to a deployments on the server.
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
            public class AddRequest : RequestBase
            {
                /// <summary>
                /// The deployment id to add the package to.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public System.Guid deploymentId;

                /// <summary>
                /// The package id to add to the deployment.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public System.Guid packageId;

                /// <summary>
                /// Ignore any error returned by execution.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public bool ignoreError = false;

                /// <summary>
                /// The mode the actionset will run in.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public ActionSetType actionSetType;

                /// <summary>
                /// Operator used on the list of filter sets.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public FilterSetOperator filterSetOperator;

                /// <summary>
                /// Array of filter sets.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<AddRequestFilterSet> filterSets;

                /// <summary>
                /// If the deployment package should be enabled on add.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public bool enabled = true;
            }

            /// <summary>
            /// A filter set.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class AddRequestFilterSet
            {
                /// <summary>
                /// List of filters in filter set.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<AddRequestFilter> filters = new System.Collections.Generic.List<AddRequestFilter>();
            }

            /// <summary>
            /// A filter.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class AddRequestFilter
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
                public System.Collections.Generic.List<AddRequestAttribute> attributes;
            }

            /// <summary>
            /// A filter provider attribute.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class AddRequestAttribute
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
            }

            /// <summary>
            /// API 'response'.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class AddResponse : ResponseBase
            {
                /// <summary>
                /// The deployment package id. The same package id can be added multiple times to one or more deployments.
                /// This means that the deployment package id for one deployment changes.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Guid? deploymentPackageId;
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
}
