/*
 * Device sessions are exposed over REST, one session set per device. The set is built once per
 * device ID and shared, and it reads rows from the data-layer DeviceSessions store. A static cache
 * shared by every set turns those rows into DeviceSession objects. Lookups go from the data layer
 * through the cache and then an authorization check; a failed check throws instead of returning
 * null. New sessions are added only through Register, which writes the row first and wraps the
 * returned ID. The owning user is resolved lazily by loading the linked Session under the system
 * environment.
 */
using System;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class DeviceSession : Entity<Guid, DAL.DeviceSession>
    {
        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Parent; }
        }

        [RestProperty]
        public Identity Identity
        {
            get
            {
                // The session lookup runs inside a system scope and bypasses the cache. If the
                // session is missing or its entity is not a Workspace, the null-conditional chain
                // yields null rather than throwing.
                using (new EnvironmentScope(EnvironmentContext.System))
                {
                    return (Entities.Get<Session>(EnvironmentContext.Current?.Elevated, data.Session, CacheBehavior.Bypass, CacheAccess.ReadWrite)?.Entity as Workspace)?.User;
                }
            }
        }

        [RestProperty]
        public IdentityRef IdentityRef
        {
            get
            {
                using (new EnvironmentScope(EnvironmentContext.System))
                {
                    var session = Entities.Get<Session>(EnvironmentContext.Current?.Elevated, data.Session, CacheBehavior.Bypass, CacheAccess.ReadWrite);
                    // The same system-scoped session load as Identity, but a minimal identity
                    // reference is built from the workspace's identity, again bypassing the cache.
                    return IdentityRef.Get(EnvironmentContext.System, (session?.Entity as Workspace)?.Identity, IdentityRefType.Minimal, CacheBehavior.Bypass);
                }
            }
        }

        [RestProperty]
        public int SessionID { get { return data.SessionID; } }

        [RestProperty(Searchable=true)]
        public string UserName { get { return data.UserName; } }

        [RestProperty]
        public string RemoteIP { get { return data.RemoteIP; } }

        [RestProperty]
        public string Language { get { return data.Language; } }

        /// <summary>
        /// Looked up on every access from the stored parent device ID, not held as a field.
        /// </summary>
        public override IEntity Parent
        {
            get { return Entities.Get<Device>(EnvironmentContext.Current?.Elevated, data.Parent); }
        }

        internal Guid ParentID
        {
            get { return data.Parent; }
        }

        internal DeviceSession(DAL.DeviceSession data) : base(data)
        {
        }
        
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Checks for the "createdate" and "lastusedate" actions are always refused on this
            // type. Every other action falls through to the base rule.
            switch (action)
            {
                case "createdate":
                case "lastusedate":
                    return false;

                default:
                    return base.IsAuthorized(environment, action);
            }
        }
    }

    public class DeviceSessions : EntitySet<Guid, DeviceSession>
    {
        /// <summary>
        /// Static, so a given data row maps to the same cached BLL wrapper no matter which device's
        /// set asks for it.
        /// </summary>
        private static readonly EntityCache<Guid, DAL.DeviceSession, DeviceSession> cache = new EntityCache<Guid, DAL.DeviceSession, DeviceSession>(14400, 256);

        private readonly Guid device;

        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Parent; }
        }

        internal static DeviceSessions Get(Guid id)
        {
            // Returns one shared instance per device ID, creating it on first request.
            return Singleton<Guid, DeviceSessions>.Instance(id, x => new DeviceSessions(x));
        }

        protected override IEntity Parent
        {
            get { return Entities.Get<Device>(EnvironmentContext.Current?.Elevated, device); }
        }

        private DeviceSessions(Guid device)
        {
            this.device = device;
        }

        internal static DeviceSession Get(DAL.DeviceSession from)
        {
            return cache.Get(from);
        }

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Always refuses "create", so generic creation through the set fails and sessions can
            // be added only through Register.
            switch (action)
            {
                case "create":
                    return false;

                default:
                    return base.IsAuthorized(environment, action);
            }
        }

        internal static DeviceSession GetByID(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // The session is fetched by its own ID without comparing its parent to any device, so
            // it works without a device set; only the "view" check guards it.
            DAL.DeviceSession dalSession = global::Galdezo.Server.DAL.DeviceSessions.Get(id, behavior, access);

            DeviceSession bllSession = dalSession == null ? null : cache.Get(dalSession);
            if(bllSession == null)
            {
                return null;
            }

            if(!bllSession.Authorized(context, "view"))
            {
                throw new RestAccessDeniedException();
            }

            return bllSession;
        }

        /// <summary>
        /// The same flow as GetByID, but keyed by the linked user session ID instead of the
        /// device-session ID.
        /// </summary>
        internal static DeviceSession GetBySession(EnvironmentContext context, Guid session, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            DAL.DeviceSession dalSession = global::Galdezo.Server.DAL.DeviceSessions.GetBySession(session, behavior, access);

            DeviceSession bllSession = dalSession == null ? null : cache.Get(dalSession);
            if (bllSession == null)
            {
                return null;
            }

            if (!bllSession.Authorized(context, "view"))
            {
                throw new RestAccessDeniedException();
            }

            return bllSession;
        }

        public override DeviceSession Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            DAL.DeviceSession dalSession = global::Galdezo.Server.DAL.DeviceSessions.Get(id, behavior, access);

            // A session that exists but belongs to another device is treated as absent. For
            // example, asking device A's set for device B's session returns null, not an error.
            DeviceSession bllSession = dalSession == null || !dalSession.Parent.Equals(device) ? null : cache.Get(dalSession);
            if (bllSession == null)
            {
                return null;
            }

            if (!bllSession.Authorized(context, "delete"))
            {
                throw new RestAccessDeniedException();
            }

            return bllSession;
        }

        /// <summary>
        /// Rows are loaded for this set's device only and filtered through Authorized with "list",
        /// so entries the caller may not list are dropped silently rather than raising an error.
        /// </summary>
        public override global::System.Collections.Generic.IEnumerable<DeviceSession> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            foreach (var x in Authorized(context, "list", cache.List(global::Galdezo.Server.DAL.DeviceSessions.List(device, behavior, access))))
            {
                yield return x;
            }
        }

        /// <summary>
        /// Gets all sessions the data layer reports as logged on for the user, across all devices.
        /// Unlike List, the entries are not passed through Authorized.
        /// </summary>
        internal static global::System.Collections.Generic.IEnumerable<DeviceSession> LoggedOn(EnvironmentContext context, Guid user, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            foreach (var x in cache.List(global::Galdezo.Server.DAL.DeviceSessions.LoggedOn(user, behavior, access)))
            {
                yield return x;
            }
        }

        public DeviceSession Register(Guid userSession, Guid deviceSession, int sessionId, string username, string remoteIp, string language)
        {
            // The parent is always this set's device. ParentSession takes the deviceSession
            // argument, while Session takes the user session.
            var data = new DAL.DeviceSession
            {
                Parent = device,
                Session = userSession,
                SessionID = sessionId,
                UserName = username,
                RemoteIP = remoteIp,
                Language = language,
                ParentSession = deviceSession
            };
            // The data layer's Set returns the new row's ID, which is written back so the returned
            // wrapper reports it. The wrapper is created directly rather than taken from the
            // shared cache.
            data.ID = global::Galdezo.Server.DAL.DeviceSessions.Set(data);

            return new DeviceSession(data);
        }

        public void Logout(Guid session)
        {
            // The device ID and session ID are passed together to the data layer.
            global::Galdezo.Server.DAL.DeviceSessions.Logout(device, session);
        }
    }
}
