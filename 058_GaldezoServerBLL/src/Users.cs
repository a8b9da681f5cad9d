/*
 * Presents the users of one zone as a single set by delegating to the zone's enabled identity
 * sources. The sources are listed with the elevated context and read-only cache access.
 */
using System;
using System.Collections.Generic;

using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Users : EntitySet<string, User>
    {
        #region Members

        private readonly Guid zone;
        private readonly IdentitySources sources;

        #endregion

        #region Constructors

        internal static new Users Instance(Guid zone) => Galdezo.Common.Singleton<Guid, Users>.Instance(zone, x => new Users(x));

        protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, zone);
        #endregion

        #region Constructors

        private Users(Guid zone)
        {
            this.zone = zone;
            sources = IdentitySources.Instance(zone);
        }
        #endregion

        #region Methods

        public override User Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            // A Default behavior is listed as Stale. Ids are routed by their source prefix, so
            // with a source named corp the id corp/jdoe goes to that source's users, and the first
            // enabled match wins.
            foreach (IdentitySource source in sources.List(context.Elevated, behavior == CacheBehavior.Default ? CacheBehavior.Stale : behavior, CacheAccess.Read))
                if (source.Enabled && id.StartsWith(source.Name + "/"))
                    return source.Users.Get(context, id, behavior, access);
            return null;
        }

        public override IEnumerable<User> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Listing joins the users of every enabled source, in the order the sources are
            // listed.
            foreach (IdentitySource source in sources.List(context.Elevated, behavior == CacheBehavior.Default ? CacheBehavior.Stale : behavior, CacheAccess.Read))
                if (source.Enabled)
                    foreach (User user in source.Users.List(context, behavior, access))
                        yield return user;
        }

        #endregion
    }
}
