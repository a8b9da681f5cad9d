using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    /// <summary>
    /// Core interface plugin that implements the deployment namespace of the API.
    /// This is used when modifying packages from a deployments on the server.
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
            public class ModifyRequest : RequestBase
            {
                /// <summary>
                /// The package instance deployment id.
                /// </summary>
                [Galdezo.Json.JsonProperty(Required = true)]
                public System.Guid deploymentPackageId;

                /// <summary>
                /// New deployment package enabled state.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public bool? enabled;

                /// <summary>
                /// New deployment package ignore error state.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public bool? ignoreError;

                /// <summary>
                /// New deployment package actionset type.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public ActionSetType? actionSetType;

                // MARK: Filters.

                /// <summary>
                /// New deployment package filter set operator.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public FilterSetOperator? filterSetOperator;

                /// <summary>
                /// New deployment package filter set list.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<ModifyRequestFilterSet> filterSets;
            }

            /// <summary>
            /// A filter set.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ModifyRequestFilterSet
            {
                /// <summary>
                /// List of filters in filter set.
                /// </summary>
                [Galdezo.Json.JsonProperty]
                public System.Collections.Generic.List<ModifyRequestFilter> filters = new System.Collections.Generic.List<ModifyRequestFilter>();
            }

            /// <summary>
            /// A filter.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ModifyRequestFilter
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
                public System.Collections.Generic.List<ModifyRequestAttribute> attributes;
            }

            /// <summary>
            /// A filter provider attribute.
            /// </summary>
            [Galdezo.Json.JsonObject(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
            public class ModifyRequestAttribute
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
}
