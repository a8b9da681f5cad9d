/*
 * Holds a literal value in the query tree. Its model type is looked up once, when the node is
 * built, and both evaluating and simplifying yield the stored value.
 */
using System.Collections.Generic;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser {
  public sealed class RestConstantNode : RestSingleValueNode {
    private readonly RestType type;
    private readonly object value;

    public override RestType TypeReference {
      get { return this.type; }
    }

    public object Value {
      get { return this.value; }
    }

    internal RestConstantNode(RestModel parser, object value) {
      this.value = value;
      this.type = parser.Get(value, true);
    }

    internal override object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      return this.Value;
    }

    internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      return this.Value;
    }

    /// <summary>
    /// Returns null for a null value, bare text for primitive types such as 5 or true, and
    /// single-quoted text for anything else, e.g. 'abc', or '1.5' for a decimal.
    /// </summary>
    public override string ToString() {
      if (this.Value == null)
        return null;
      if (this.Value.GetType().IsPrimitive)
        return this.Value.ToString();
      return "'" + this.Value.ToString() + "'";
    }
  }
}
