/*
 * Marks a value as converted to another model type. TypeReference reports the target type, while
 * evaluation passes straight through to the source node.
 */
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using System.Collections.Generic;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser {
  public sealed class RestConvertNode : RestSingleValueNode {
    private readonly RestType type;
    private readonly RestSingleValueNode source;

    public override RestType TypeReference {
      get { return this.type; }
    }

    public RestSingleValueNode Source {
      get { return this.source; }
    }

    internal RestConvertNode(RestSingleValueNode source, RestType type) {
      this.source = source;
      this.type = type;
    }

    /// <summary>
    /// No conversion is applied here, so callers receive the source's value unchanged.
    /// </summary>
    internal override object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      return this.source.Evaluate(entry, lambdaSource, flags);
    }

    internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      return this;
    }
  }
}
