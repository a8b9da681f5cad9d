/*
 * Keeps the variables of one owning entity, which is identified by the first GUID of an array, and
 * hands out one shared instance per owner. Lookups and listings read attributes through
 * EntityAttributes. They keep only System attributes with the variable prefix and wrap each one as
 * a dynamic or static variable based on its Type. The result is then checked for read access.
 * Variables that are added are bound to the owner and committed, and listings can start with
 * placeholder entries for well-known names.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Server.DAL;
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
    public class Variables : EntitySet<string, Variable>
    {
        /// <summary>
        /// These names are offered by List as inherited placeholders when the request asks for
        /// them; each one gets the variable prefix when it is used.
        /// </summary>
        private static readonly string[] well_known = new string[]
        {
            kv.elr("", 62214),
            kv.elr("", 60317),
            kv.elr("", 62226),
            kv.elr("", 61325),
            kv.elr("", 57857),
            kv.elr("", 58044),
            kv.elr("", 62631),
            kv.elr("", 59922),
            kv.elr("", 63038),
            kv.elr("", 58311),
            kv.elr("", 60983),
            kv.elr("", 62808),
            kv.elr("", 58455),
            kv.elr("", 60863),
            kv.elr("", 61392),
            kv.elr("", 61672),
            kv.elr("", 59662),
            kv.elr("", 63114),
            kv.elr("", 63674),
            kv.elr("", 57546),
            kv.elr("", 61656),
            kv.elr("", 63535),
            kv.elr("", 59365),
            kv.elr("", 61334),
            kv.elr("", 60974),
            kv.elr("", 58967),
            kv.elr("", 61751),
            kv.elr("", 57806),
            kv.elr("", 58056),
            kv.elr("", 61352),
            kv.elr("", 63096),
            kv.elr("", 57742),
            kv.elr("", 58207),
            kv.elr("", 62210),
            kv.elr("", 58341),
            kv.elr("", 57841),
            kv.elr("", 63682),
            kv.elr("", 62201),
            kv.elr("", 63049),
            kv.elr("", 57950),
            kv.elr("", 58484),
            kv.elr("", 57721),
            kv.elr("", 60012),
            kv.elr("", 63201),
            kv.elr("", 59796),
            kv.elr("", 58940),
            kv.elr("", 62000),
            kv.elr("", 63574),
            kv.elr("", 61437),
            kv.elr("", 61343),
            kv.elr("", 63118),
            kv.elr("", 60882),
            kv.elr("", 58040)
        };
        /// <summary>
        /// guids[0] is the owner: it keys the singleton, resolves Parent and becomes the ParentID
        /// of added variables. The whole array goes to EntityAttributes.Instance.
        /// </summary>
        private readonly Guid[] guids;

        private readonly EntityAttributes attributes;

        internal static Variables Get(Guid[] guids)
        {
            // Only the first GUID is passed as the key, so the remaining elements play no part in
            // picking the cached instance.
            return Singleton<Guid, Variables>.Instance(guids[0], k => new Variables(guids));
        }

        protected override IEntity Parent
        {
            get
            {
                // Current may be null, and then a null elevated context is passed on.
                return Entities.Get(EnvironmentContext.Current?.Elevated, guids[0], CacheBehavior.Default, CacheAccess.ReadWrite);
            }
        }
        protected internal override AuthorizationType Authorization
        {
            get
            {
                return authz;
            }
        }

        private readonly AuthorizationType authz = AuthorizationType.Parent;

        private Variables(Guid[] guids)
        {
            // One GUID gives Base authorization and more than one gives Adopt; this value is
            // copied into every variable the set creates or adds.
            authz = guids.Length == 1 ? AuthorizationType.Base : AuthorizationType.Adopt;
            attributes = EntityAttributes.Instance(guids);
            this.guids = guids;
        }

        public override void Add(EnvironmentContext context, Variable entity)
        {
            // Only an unattached variable, whose ParentID is Guid.Empty, is accepted. It is bound
            // to guids[0] and then committed, so the Variable commit checks run. A variable that
            // already has a parent causes an ArgumentException.
            if (entity.ParentID.Equals(Guid.Empty))
            {
                entity.authorization = Authorization;
                entity.ParentID = guids[0];
            }
            else
            {
                throw new ArgumentException(kv.elr("", 63347), kv.elr("", 59702));
            }
            entity.Commit(context);
        }

        /// <summary>
        /// Builds a static variable and passes it to the Add overload that takes no context, then
        /// returns the same object.
        /// </summary>
        public Variable Set(string id, string value, bool sensitive = false)
        {
            VariableStatic variable = new VariableStatic()
            {
                ID = id,
                Value = value,
                Sensitive = sensitive
            };
            Add(variable);
            return variable;
        }
        public override Variable Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            // The stored key is the prefix followed by id. context.Elevated is read directly, so
            // context must not be null.
            var attribute = attributes.Get(context.Elevated, Variable.prefix + id, behavior, access);
            // An attribute without the System flag is not treated as a variable and gives null,
            // just as a missing one does.
            if (attribute != null && attribute.System)
            {
                Variable v;
                // A non-zero Type picks the dynamic kind and zero picks the static one; List uses
                // the same rule.
                if (attribute.Type != 0)
                {
                    v = new VariableDynamic(attribute);
                }
                else
                {
                    v = new VariableStatic(attribute);
                }
                v.authorization = Authorization;
                // Unlike List, a failed read check here throws instead of leaving the variable
                // out.
                if (!v.Authorized(context, kv.elr("", 58037)))
                {
                    throw new RestAccessDeniedException();
                }
                return v;
            }
            return null;
        }

        public override IEnumerable<Variable> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            var wk = RestRequestContext.Current;
            // Placeholders come first only when a REST request is active and a given query
            // parameter equals a given value, ignoring case. With that parameter set, every
            // well-known name is yielded first, followed by the stored inherited variables.
            if (wk != null && kv.elr("", 58291).Equals(wk.Query[kv.elr("", 57807)], StringComparison.OrdinalIgnoreCase))
            {
                foreach (string name in well_known)
                {
                    // Placeholders are marked Inherited and parented to guids[0]. They skip the
                    // Authorized check and are not merged with stored variables, so a name may
                    // appear twice.
                    yield return new VariableStatic(new EntityAttribute(new Galdezo.Server.DAL.EntityAttribute(Variable.prefix + name)
                    {
                        Inherited = true,
                        Parent = guids[0]
                    }));
                }
            }
            // The stored list is always requested with inherited set to true.
            foreach (var variable in List(context, true, behavior, access))
            {
                yield return variable;
            }
        }

        public IEnumerable<Variable> List(bool inherited, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            // Uses the ambient context, which the overload below reads Elevated from, so this
            // needs a current context.
            return List(EnvironmentContext.Current, inherited, behavior, access);
        }

        public IEnumerable<Variable> List(EnvironmentContext context, bool inherited, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            foreach (EntityAttribute attribute in attributes.List(context.Elevated, inherited, behavior, access))
            {
                // Skips any attribute that is not System or whose ID lacks the prefix, so other
                // attributes of the owner never show up as variables.
                if (!attribute.System || !attribute.ID.StartsWith(Variable.prefix)) continue;
                Variable v;
                if (attribute.Type != 0)
                {
                    v = new VariableDynamic(attribute);
                }
                else
                {
                    v = new VariableStatic(attribute);
                }
                v.authorization = Authorization;
                // A variable the caller may not read is dropped silently rather than causing an
                // error.
                if (!v.Authorized(context, kv.elr("", 62975))) continue;
                yield return v;
            }
        }
    }
}
