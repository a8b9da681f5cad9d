/*
 * Evaluates an all-style lambda over a collection. The source node is evaluated, then each element
 * in turn is bound to the range variable before the predicate runs, and the first false result
 * ends the loop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Reflection.Emit;
using System.Linq.Expressions;

namespace Galdezo.Rest.QueryParser
{
    public sealed class RestAllNode : RestLambdaNode
    {
        #region - Construction -

        internal RestAllNode(Galdezo.Rest.Model.RestModel schema, RestCollectionNode source, RangeVariableType variable, RestSingleValueNode expression)
            : base(schema, source, variable, expression)
        {
        }

        #endregion

        #region - RestNode Members -
        internal override object Evaluate(RestEntry c, Dictionary<string, RangeVariable> p, RestFilterFlags f)
        {
            var collection = this.Source.Evaluate(c, p, f);
            if (collection is IEnumerable list)
            {
                // Copies the caller's variable map so that binding this range variable cannot leak
                // into an outer scope or overwrite its entry of the same name.
                if (p != null) p = new Dictionary<string, RangeVariable>(p); else p = new Dictionary<string, RangeVariable>(1);
                var rv = new RangeVariable(this.RangeVariable); p[this.RangeVariable.Name] = rv;

                foreach (var obj in collection as IEnumerable)
                {
                    rv.Value = obj;
                    if (!(bool)this.Expression.Evaluate(c, p, f)) return RestNode.False;
                }
            }
            else if (collection == null) return RestNode.False;

            // Reached for an empty collection because no element failed, so All over nothing is
            // True; a null source already returned False.
            return RestNode.True;
        }
        internal override object Simplify(RestEntry c, Dictionary<string, RangeVariable> p, RestFilterFlags f)
        {
            return this;
        }
        #endregion
    }
}
