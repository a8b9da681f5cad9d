using System;
using System.Collections.Generic;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Defines a type of a range variable, used in filter
    /// </summary>
    public sealed class RangeVariableType
    {
        private readonly String name;
        private readonly RestType type;

        /// <summary>
        /// Gets the name of the variable.
        /// </summary>
        public String Name { get { return this.name; } }

        /// <summary>
        /// Gets the type of the variable.
        /// </summary>
        public RestType Type { get { return this.type; } }

        internal RangeVariableType(String name, RestType type)
        {
            this.name = name;
            this.type = type;
        }
    }

    /// <summary>
    /// Represents a range variable, up until this point, only one range variable is supported
    /// and that is the $it symbol. This range variable refers to the single value.
    /// </summary>
    public class RestRangeVariableNode : RestSingleValueNode
    {
        private readonly RangeVariableType variable;

        internal override Object Evaluate(RestEntry entry, Dictionary<String, RangeVariable> values, RestFilterFlags flags)
        {
            RangeVariable value;
            if (values.TryGetValue(this.Variable.Name, out value))
                return value.Value;

            return null;
        }

        internal override Object Simplify(RestEntry entry, Dictionary<String, RangeVariable> values, RestFilterFlags flags)
        {
            return this;
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestRangeVariableNode.xml' path='RestRangeVariableNode/TypeReference/Docs'/>
        public override RestType TypeReference { get { return Variable.Type; } }

        /// <include file='../../../cooked-api-docs/doc-comments/RestRangeVariableNode.xml' path='RestRangeVariableNode/Variable/Docs'/>
        public RangeVariableType Variable { get { return this.variable; } }

        internal RestRangeVariableNode(RangeVariableType variable)
        {
            this.variable = variable;
        }
    }
}
