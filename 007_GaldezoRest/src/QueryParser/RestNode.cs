/*
 * Forms the root of the query tree. Every node reports its model type and can be evaluated or
 * simplified against an entry, the lambda variables in scope and the filter flags.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser {
  public abstract class RestNode {
    /// <summary>
    /// These shared boxed booleans let nodes return results without boxing a new value each time.
    /// </summary>
    protected static readonly object True = true;
    protected static readonly object False = false;

    protected RestNode() {
    }

    public abstract RestType TypeReference { get; }

    internal abstract object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags);
    internal abstract object Simplify(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags);
  }
}
