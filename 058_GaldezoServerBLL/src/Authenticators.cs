/*
 * Holds the authenticators of one zone, with one instance per zone ID. A static constructor maps
 * plugin authenticator classes by a lowercase name taken from their namespace. The shared cache
 * builds each entity through CreateEntity, which picks the plugin class named by the record's Type
 * and falls back to the base Authenticator. Get and List keep only records of this zone; Find
 * looks up an ID in any zone.
 */
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Authenticators : EntitySet<Guid, Authenticator>
    {
        private readonly Guid zoneID;

        /// <summary>
        /// The key is the last segment of the namespace, in lowercase; for example "X.Plugins.Ldap"
        /// gives "ldap". Two plugins with the same segment make Add throw here, so the static
        /// constructor fails.
        /// </summary>
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>(8);
        private static readonly EntityCache<Guid, DAL.Authenticator, Authenticator> cache = new EntityCache<Guid, DAL.Authenticator, Authenticator>(14400, 64, CreateEntity);

        #region EntitySet
        internal static Authenticators Instance(Guid zoneID) => Common.Singleton<Guid, Authenticators>.Instance(zoneID, (Guid id) => new Authenticators(id));
        protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, zoneID, CacheBehavior.Valid, CacheAccess.Read);
        #endregion

        private Authenticators(Guid zoneID) => this.zoneID = zoneID;

        static Authenticators()
        {
            foreach (var type in PluginSystem.GetClasses(typeof(Authenticator), true))
                types.Add(type.Namespace.Substring(type.Namespace.LastIndexOf('.') + 1).ToLower(), type);
        }

        private static Authenticator CreateEntity(DAL.Authenticator dataObject)
        {
            // The lookup is case-sensitive, so a stored Type only matches when it is lowercase. An
            // unknown type falls through to the base class.
            if (types.TryGetValue(dataObject.Type, out var type))
            {
                // A subclass is built only if it has a public instance constructor that takes
                // DAL.Authenticator; without one, the base class is used.
                var constructor = type.GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.CreateInstance, null, new Type[]
                {
                    typeof(DAL.Authenticator)
                }, null);
                try
                {
                    if (constructor != null)
                        return (Authenticator) constructor.Invoke(new object[]
                        {
                            dataObject
                        });
                }
                catch (global::System.Reflection.TargetInvocationException x)
                {
                    // Rethrows the constructor's own exception with its stack trace kept, instead
                    // of the reflection wrapper.
                    if (x.InnerException != null)
                        global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(x.InnerException).Throw();
                    else
                        throw;
                }
            }
            // The fallback is the base class, which rejects every login.
            return new Authenticator(dataObject);
        }

        public override void Add(EnvironmentContext context, Authenticator entity)
        {
            // Only plugin subclasses can be added; a plain Authenticator has no way to
            // authenticate.
            if (entity.GetType() == typeof(Authenticator))
                throw new ArgumentException("type_cannot_be_added", "entity");
            // The caller must leave the parent unset, because the set assigns its own zone before
            // the commit.
            if (!entity.ParentID.Equals(Guid.Empty))
                throw new ArgumentException("parent_cannot_be_specified", "entity");
            entity.ParentID = zoneID;
            entity.Commit(context);
        }

        internal static Authenticator Find(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // Looks up the ID in any zone. Returns null when the record is missing and throws when
            // the caller lacks "authenticator.read".
            return cache.Get(DAL.Authenticators.Get(id, behavior, access)) is Authenticator authenticator ? (authenticator.Authorized(context, "authenticator.read") ? authenticator : throw new RestAccessDeniedException()) : null;
        }

        public override Authenticator Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // A record from another zone gives null, not an access error.
            if (cache.Get(DAL.Authenticators.Get(id, behavior, access)) is Authenticator cachedObject && cachedObject.ParentID.Equals(zoneID))
            {
                if (!cachedObject.Authorized(context, "authenticator2.read"))
                    throw new RestAccessDeniedException();
                return cachedObject;
            }
            return null;
        }

        public override IEnumerable<Authenticator> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Records the caller may not read are left out of the list rather than raising an
            // error.
            foreach (var authenticator in Authorized(context, "authenticator.read", cache.List(DAL.Authenticators.List(zoneID, behavior, access))))
                yield return authenticator;
        }
    }
}
