using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a action or a function defined by a service and is called in an OData path.
    /// </summary>
    public sealed class RestPathOperationSegment : RestPathSegment
    {
        private readonly Model.RestOperationType type;
        private readonly KeyValuePair<String, Object>[] parameters;

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathOperationSegment.xml' path='RestPathOperationSegment/Name/Docs'/>
        public override String Name { get { return this.Type.Name; } }

        /// <summary>
        /// Gets the operation that is called.
        /// </summary>
        public Model.RestOperationType Type { get { return this.type; } }

        /// <summary>
        /// Gets the kind of the operation that is called.
        /// </summary>
        public RestOperationKind Kind { get { return this.Type.Kind; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathOperationSegment.xml' path='RestPathOperationSegment/TypeReference/Docs'/>
        public override Model.RestType TypeReference { get { return this.Type.Type; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestPathOperationSegment.xml' path='RestPathOperationSegment/Parameters/Docs'/>
        public KeyValuePair<String, Object>[] Parameters { get { return this.parameters; } }

        internal RestPathOperationSegment(Model.RestOperationType type, IEnumerable<KeyValuePair<String, Object>> parameters = null, String segment = null) : base(segment ?? type.Name)
        {
            this.type = type;
            this.parameters = parameters == null ? Array.Empty<KeyValuePair<String, Object>>() : parameters.ToArray();
        }
    }
}
