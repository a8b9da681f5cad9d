/*
 * Counts the items that a collection node evaluates to, and reports the model's long type as its
 * own type.
 */
using System.Collections;
using System.Collections.Generic;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser {
  public sealed class RestCountNode : RestSingleValueNode {
    private readonly RestType type;
    private readonly RestCollectionNode source;

    public override RestType TypeReference {
      get { return this.type; }
    }

    public RestCollectionNode Source {
      get { return this.source; }
    }

    internal RestCountNode(RestModel parser, RestCollectionNode source) {
      this.type = parser.Get(typeof(long), true);
      this.source = source;
    }

    internal override object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      var sourceList = source.Evaluate(entry, lambdaSource, flags);

      // An ICollection gives its count directly, and any other sequence is enumerated once and
      // counted, e.g. three lazily wrapped entries give 3. A value that is neither, including
      // null, counts as 0.
      var countList = sourceList as System.Collections.ICollection;
      if(countList != null) {
        return countList.Count;
      }

      var countEnum = sourceList as IEnumerable;
      if(countEnum != null) {
        int count = 0;
        foreach (var item in countEnum) {
          ++count;
        }
        return count;
      }

      return 0;
    }

    internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      return this;
    }
  }
}
