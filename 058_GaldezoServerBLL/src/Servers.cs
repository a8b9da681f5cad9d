/*
 * Builds and serves the server entities of one zone, or of the system root, and lets a satellite
 * register itself with that zone. Data-layer records go through one shared cache, which turns each
 * into a typed server object. Lookups are then filtered by parent membership and by the "Read"
 * permission. One instance is kept per first zone ID: that ID becomes the parent and all given IDs
 * form the child filter. RegisterSatellite adds a new satellite through Add, and if the name
 * already exists with the same secret, it updates that stored record instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Galdezo.Common;
using Galdezo.Json.Rpc;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class Servers : EntitySet<Guid, Server>
    {
        /// <summary>
        /// Indexed by the record's numeric Type. Slot 0 is null, so type 0 and any value past the
        /// end fall back to a plain Server in BuildEntity.
        /// </summary>
        private static readonly Type[] types = new Type[]
        {
            null,
            typeof(ServerPrimary),
            typeof(ServerSatellite)
        };
        
        /// <summary>
        /// Static, so every Servers instance shares one cache. BuildEntity is the factory that
        /// turns each DAL record into its BLL object.
        /// </summary>
        private static readonly EntityCache<Guid, DAL.Server, Server> cache = new EntityCache<Guid, DAL.Server, Server>(14400, 16, BuildEntity);
        
        /// <summary>
        /// Taken from zone[0]. Add uses it as the parent of new servers, name lookups are scoped by
        /// it, and Parent resolves it.
        /// </summary>
        private readonly Guid parent;

        /// <summary>
        /// Holds every ID passed to the constructor, the parent included. Get by ID and List only
        /// see servers whose ParentID is in this set.
        /// </summary>
        private readonly HashSet<Guid> children;
        
        protected override IEntity Parent
        {
            get
            {
                // The system root has no Zone entity, so its ID is matched first. Any other parent
                // is loaded as a Zone through the elevated current context.
                if (this.parent.Equals(Database.System.ID))
                    return Database.System;

                return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, this.parent, Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.Read);
            }
        }
        
        /// <summary>
        /// The array must hold at least one ID, because zone[0] is read directly.
        /// </summary>
        internal Servers(Guid[] zone)
        {
            this.parent = zone[0];
            this.children = new HashSet<Guid>(zone);
        }

        /// <summary>
        /// For example, Type 2 looks for a ServerSatellite constructor that takes a DAL.Server,
        /// public or not. If no such constructor exists, a plain Server is built.
        /// </summary>
        private static Server BuildEntity(DAL.Server filled)
        {
            if (filled.Type < types.Length && types[filled.Type] != null)
            {
                var constructor = types[filled.Type].GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, new Type[]{ typeof(DAL.Server) }, null);
                try
                {
                    if (constructor != null)
                        return (Server) constructor.Invoke(new object[] {filled});
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrows the constructor's own exception with its stack, rather than the
                    // reflection wrapper. The wrapper itself is rethrown only when it has no inner
                    // exception.
                    if (ex.InnerException != null)
                        global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }

            return new Server(filled);
        }
        
        public override void Add(EnvironmentContext context, Server entity)
        {
            // Wrong entity type passed
            if (entity as ServerSatellite == null)
                throw new ArgumentException("Can only add servers that belong to a zone", "entity");

            // A satellite must arrive without a parent, because the parent is assigned below from
            // this set.
            if (!entity.ParentID.Equals(Guid.Empty))
                throw new ArgumentException("Cannot add servers on an instance belonging to a zone", "entity");

            // Only the system token may add servers
            if (!(context.Token is AccessTokenSystem))
                throw new RestAccessDeniedException("The caller does not have permissions to add a server to the system");
            
            // The primary server can not have children
            if (this.parent.Equals(Database.System.ID))
                throw new RestAccessDeniedException("Galdezo servers can not have children");
            
            // Set the parent object ID
            ((ServerSatellite)entity).ParentID = this.parent;
            
            // RegisterSatellite catches RestDuplicateResourceException around this call to handle
            // re-registration.
            entity.Commit(context);
        }
        
        internal static Servers Instance(Guid[] zone)
        {
            // Keyed only by zone[0], so the remaining IDs don't affect which instance is returned.
            return Singleton<Guid, Servers>.Instance(zone[0], (c) => new Servers(zone));
        }

        /// <summary>
        /// Unlike the instance Get, this skips the children filter, so it finds a server in any
        /// zone; "Read" is still required.
        /// </summary>
        internal static Server GetAny(EnvironmentContext context, Guid id, Galdezo.Cache.CacheBehavior behavior, Galdezo.Cache.CacheAccess access)
        {
            var entity = cache.Get(DAL.Servers.Get(id, behavior, access));

            if (entity == null)
                return null;

            if (!entity.Authorized(context, "Read"))
                throw new RestAccessDeniedException();
            
            return entity;
        }

        public override Server Get(EnvironmentContext context, Guid id, Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Default)
        {
            var entity = cache.Get(DAL.Servers.Get(id, behavior, access));

            if (entity == null)
                return null;

            // A server outside this set's children reads as not found rather than as denied.
            if (!this.children.Contains(entity.ParentID))
                return null;
            
            if (!entity.Authorized(context, "Read"))
                throw new RestAccessDeniedException();
            
            return entity;
        }

        public Server Get(string name, Galdezo.Cache.CacheBehavior behavior, Galdezo.Cache.CacheAccess access)
        {
            return this.Get(EnvironmentContext.Current, name, behavior, access);
        }
        
        public Server Get(EnvironmentContext context, string name, Galdezo.Cache.CacheBehavior behavior, Galdezo.Cache.CacheAccess access)
        {
            // Name lookups are scoped at the data layer by the single parent ID, not by the
            // children set.
            var entity = cache.Get(DAL.Servers.Get(this.parent, name, behavior, access));

            if (entity == null)
                return null;

            if (!entity.Authorized(context, "Read"))
                throw new RestAccessDeniedException();

            return entity;
        }

        public override IEnumerable<Server> List(EnvironmentContext context, Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Default)
        {
            // Cached entities for the children are filtered through the base Authorized helper
            // with "Read".
            foreach (var server in Authorized(context, "Read", Servers.cache.List(DAL.Servers.List(this.children, behavior, access))))
                yield return server;
        }

        internal Task[] ApplySoftwarePackages(EnvironmentContext context, bool createDelta = false, bool bootstrap = false)
        {
            // Fresh loading makes the reload reach the current server list. The task array matches
            // the server order one to one.
            var servers = List(context, Cache.CacheBehavior.Fresh, Cache.CacheAccess.Read).ToArray();

            var tasks = new Task[servers.Length];

            for (var n = 0; n < tasks.Length; ++n)
                tasks[n] = servers[n].TriggerTaskReload(context, createDelta, bootstrap);

            return tasks;
        }
        
        internal Version GetLowestVersion(EnvironmentContext context, Cache.CacheBehavior behavior = Cache.CacheBehavior.Default)
        {
            Version minVersion = null;

            foreach (var server in this.List(context, behavior, Cache.CacheAccess.Read))
                if (minVersion == null || (server.Version != new Version(0,0,0,0) && minVersion > server.Version))
                    minVersion = server.Version;

            return minVersion ?? Database.ServerVersion;
        }
        
        internal Version GetHighestVersion(EnvironmentContext context, Cache.CacheBehavior behavior = Cache.CacheBehavior.Default)
        {
            Version maxVersion = null;

            // Zero versions get no special case here. An empty list yields Database.ServerVersion.
            foreach (var server in this.List(context, behavior, Cache.CacheAccess.Read))
                if (maxVersion == null || server.Version > maxVersion)
                    maxVersion = server.Version;

            return maxVersion ?? Database.ServerVersion;
        }

        [Galdezo.Rest.RestOperation(Type=RestOperationKind.Action)]
        public ServerRegistrationResult RegisterSatellite(Galdezo.Rest.RestRequestContext requestContext, Uri url, string name, byte[] secret)
        {
            var context = requestContext.Session as EnvironmentContext;
            
            // For the system set, Parent is Database.System and not a Zone, so the call is
            // refused. The bound zone supplies the IDs for the result.
            if (!(this.Parent is BLL.Zone zone))
                throw new RestAccessDeniedException("This function can only be called by a satellite");

            // The permission is checked against the parent zone for the ServerSatellite type.
            if (!context.Authorized(this.Parent, typeof(ServerSatellite), "ServerRegistration"))
                throw new RestAccessDeniedException("The caller does not have permissions to register a server");

            var server = new ServerSatellite(secret)
            {
                Name = name,
                FQDN = url.DnsSafeHost,
                URL = url.ToString(),
                Version = new Version(0, 0, 0, 0),
                Maintenance = false,
                IP = global::System.Net.IPAddress.Any
            };
            
            try
            {
                // Runs with the elevated context, since Add rejects any token that is not
                // AccessTokenSystem.
                this.Add(context.Elevated, server);
            }
            catch (RestDuplicateResourceException)
            {
                // Re-registration is only allowed when the existing record is a satellite whose
                // stored secret byte-equals the submitted one. Otherwise the duplicate error
                // propagates.
                if (!(this.Get(context.Elevated, server.Name, Cache.CacheBehavior.Fresh, Cache.CacheAccess.ReadWrite) is ServerSatellite server2) || !ArrayExtensions.FastEquals(server2.ClusterOptions.Secret, server.ClusterOptions.Secret))
                    throw;
                
                server2.FQDN = server.FQDN;
                server2.URL = server.URL;
                server2.Version = server.Version;
                server2.Maintenance = server.Maintenance;
                server2.IP = server.IP;
                server2.Commit(context.Elevated);
                // Points the result at the stored record, so the returned ID is the existing one.
                server = server2;
            }

            // Hands back the server ID, the zone ID and the zone keychain's secret.
            return new ServerRegistrationResult()
            {
                ServerID = server.ID,
                ZoneID = zone.ID,
                Secret = zone.Keychain_.Secret
            };
        }
    }
}
