/*
 * Presents each loaded assembly as a read-only REST entity: a Module holds the assembly's simple
 * name as its ID and its version as text. Modules builds them on demand from ModuleLoader and
 * creates a new Module on every Get or List call. Authorization has two layers: a Module refuses
 * Add and Remove, the set refuses View on itself, and each module's own View check goes to the
 * base rules.
 */
using System.Collections.Generic;
using System.Reflection;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    public sealed class Module : Entity<string>
    {
        [RestProperty]
        public string Version { get; }
        
        public override string ID { get; }

        public override Entity Parent => null;
        
        internal Module(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            ID = name.Name;
            Version = name.Version.ToString();
        }

        /// <summary>
        /// Add and Remove are refused before the base rules are consulted, so no role can create or
        /// delete a module through this entity.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            // inaccessible...
            if (action.Equals(BLL.Authorization.Add) || action.Equals(BLL.Authorization.Remove))
                return false;

            return base.IsAuthorized(environment, action);
        }
    }

    public sealed class Modules : EntitySet<string, Module>
    {
        public override Entity Parent => null;
        
        internal Modules()
        {
            _initialize();
        }
        
        /// <summary>
        /// Refuses View on the set as a whole; List below checks View on each Module instead.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            // inaccessible...
            if (action.Equals(BLL.Authorization.View))
                return false;

            return base.IsAuthorized(environment, action);
        }

        private void _initialize()
        {
        }

        public override Module Get(EnvironmentContextToken context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            Assembly module = ModuleLoader.Get(id);
            // An unknown id gives null rather than an exception.
            if (module is null) return null;

            Module m = new(module);
            // A module that exists but may not be viewed throws, whereas List skips such modules
            // silently.
            if (!m.Authorized(context, BLL.Authorization.View))
                throw new RestAccessDeniedException();

            return m;
        }
        
        public override IEnumerable<Module> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (Assembly module in ModuleLoader.Modules)
            {
                Module m = new(module);
                if(m.Authorized(context, BLL.Authorization.View)) yield return m;
            }
        }
    }
}
