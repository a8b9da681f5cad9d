/*
 * Lists the variables defined on one package snapshot as service entities, filtering and
 * converting them lazily during enumeration.
 */
using Galdezo.Rest;
using Galdezo.Cache;
using System.Collections.Generic;

namespace Galdezo.Server.BLL.Service
{
    public class Variables : EntityCollection<string, Variable>
    {
        private readonly BLL.PackageSnapshot parent;

        internal Variables(BLL.PackageSnapshot parent)
        {
            this.parent = parent;
        }

        protected override Variable Get(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return null;
        }

        protected override IEnumerable<Variable> List(EnvironmentContext context,  CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // The lookup uses context.Elevated instead of the caller's context; cache behavior and
            // access pass through unchanged, and the business-layer list is only requested once
            // enumeration begins.
            foreach( var variable in parent.Variables.List(context.Elevated, false, behavior, access))
            {
                // Inherited variables and variables of unknown type are dropped, so a snapshot with
                // none of its own typed variables lists empty.
                if(variable.Inherited || variable.Type == VariableType.Unknown)
                {
                    continue;
                }
                // Each kept variable gets a fresh wrapper; nothing is cached between enumerations.
                yield return new Variable(variable);
            }

        }
    }
}
