/*
 * Evaluates an "in" test, which asks whether a left value equals a member of a right-hand
 * collection. CollectionContainsInvoker compiles a delegate for each closed ICollection<T>
 * interface and caches it for the whole process. RestInNode uses that delegate when the types fit.
 * Otherwise it compares items one by one using RestBinaryOperatorNode.CompareValues.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Galdezo.Rest.Model;

internal sealed class CollectionContainsInvoker {
  /// <summary>
  /// The cache is keyed by the interface's ToString, e.g.
  /// "System.Collections.Generic.ICollection`1[System.String]", so all classes implementing the
  /// same interface share one invoker.
  /// </summary>
  private static readonly ConcurrentDictionary<string, CollectionContainsInvoker> cache = new ConcurrentDictionary<string, CollectionContainsInvoker>();
  private static readonly object cacheLock = new object();

  private readonly Func<object, object, bool> contains;
  private readonly Type collectionType;
  private readonly Type itemType;

  public Type CollectionType {
    get { return this.collectionType; }
  }

  public Type ItemType {
    get { return this.itemType; }
  }

  /// <summary>
  /// collectionType must be a closed generic type with at least one type argument, whose first
  /// argument is the item type. The compiled lambda takes both arguments as object, converts the
  /// collection to collectionType and the item to the item type, then calls the looked-up
  /// one-parameter method. An item of another type therefore fails at call time with a cast
  /// exception.
  /// </summary>
  internal CollectionContainsInvoker(Type collectionType) {
    this.collectionType = collectionType;
    this.itemType = collectionType.GetGenericArguments()[0];
    MethodInfo method = collectionType.GetMethod(StringTable.tt("", 63393), new Type[] { this.ItemType });
    ParameterExpression itemParameter = Expression.Parameter(typeof(object), StringTable.tt("", 57464));
    ParameterExpression collectionParameter = Expression.Parameter(typeof(object), StringTable.tt("", 60081));
    Expression<Func<object, object, bool>> lambda = Expression.Lambda<Func<object, object, bool>>(
      Expression.Call(Expression.Convert(collectionParameter, collectionType), method, Expression.Convert(itemParameter, this.ItemType)),
      collectionParameter, itemParameter);
    this.contains = lambda.Compile();
  }

  /// <summary>
  /// Uses the first ICollection&lt;T&gt; among the runtime type's interfaces. A type with none
  /// returns null, and the caller then falls back to enumeration.
  /// </summary>
  internal static CollectionContainsInvoker GetOrCreate(Type type) {
    foreach (Type iface in type.GetInterfaces()) {
      if (!iface.IsGenericType || iface.GetGenericTypeDefinition() != typeof(ICollection<>))
        continue;

      string key = iface.ToString();
      CollectionContainsInvoker invoker;
      if (cache.TryGetValue(key, out invoker))
        return invoker;

      // Compiling happens outside the lock, so two threads may both compile. The re-check under
      // the lock ensures only the first stored invoker is kept and returned.
      var created = new CollectionContainsInvoker(iface);
      lock (cacheLock) {
        if (cache.TryGetValue(key, out invoker))
          return invoker;
        cache[key] = created;
        return created;
      }
    }
    return null;
  }

  public bool Contains(object collection, object item) {
    return this.contains(collection, item);
  }
}

namespace Galdezo.Rest.QueryParser {
  public class RestInNode : RestSingleValueNode {
    private readonly RestType type;
    private readonly RestSingleValueNode left;
    private readonly RestCollectionNode right;

    public override RestType TypeReference {
      get { return this.type; }
    }

    public RestSingleValueNode Left {
      get { return this.left; }
    }

    public RestCollectionNode Right {
      get { return this.right; }
    }

    internal RestInNode(RestModel parser, RestCollectionNode right, RestSingleValueNode left) {
      this.left = left;
      this.right = right;
      this.type = parser.Get(typeof(bool), true);
    }

    internal override object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      // Both sides are evaluated against the same entry, lambda variables and flags before any
      // comparison is made.
      var leftValue = this.Left.Evaluate(entry, lambdaSource, flags);

      var evaluatedRightSideManyNode = this.Right.Evaluate(entry, lambdaSource, flags);
      // A right side that evaluates to a sequence of nodes is checked node by node, evaluating
      // each one and stopping at the first equal value.
      var evaluatedRightSideCollectionOfNodes = evaluatedRightSideManyNode as IEnumerable<RestNode>;
      if(evaluatedRightSideCollectionOfNodes != null) {
        foreach(var evaluatedRightSideNode in evaluatedRightSideCollectionOfNodes) {
          var rightValue = evaluatedRightSideNode.Evaluate(entry, lambdaSource, flags);
          if(RestBinaryOperatorNode.CompareValues(leftValue, rightValue) == 0) {
            return RestNode.True;
          }
        }
      } else {
        var evaluatedRightSideEnumerable = evaluatedRightSideManyNode as IEnumerable;
        if (evaluatedRightSideManyNode is IEnumerable) {
          var helper = CollectionContainsInvoker.GetOrCreate(evaluatedRightSideManyNode.GetType());
          if(helper != null) {
            Type itemType = helper.ItemType;
            // The compiled path is used only when the left value is null or its runtime type
            // equals the item type exactly. A string collection also accepts any left value
            // through its text, e.g. 5 is looked up as "5". Otherwise, or when no invoker exists,
            // every item is compared with CompareValues.
            if(leftValue == null || itemType == leftValue.GetType()) {
              return helper.Contains(evaluatedRightSideManyNode, leftValue);
            } else if(itemType == typeof(string)) {
              return helper.Contains(evaluatedRightSideManyNode, leftValue.ToString());
            }
          }

          foreach (var rightValue in evaluatedRightSideEnumerable) {
            if (RestBinaryOperatorNode.CompareValues(leftValue, rightValue) == 0) {
              return RestNode.True;
            }
          }
        }
      }
      // Reached when nothing matched or the right side was not enumerable.
      return RestNode.False;
    }

    internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      return this;
    }
  }
}
