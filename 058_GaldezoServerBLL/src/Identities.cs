using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// This entity set represents all identities of all authentication sources. This set is used to
    /// search for users and groups in all authentication services
    /// </summary>
    public class Identities : EntitySet<string, Identity>
    {
        #region -- singleton behavior ----------------------------------------------------------------

        /// <summary>
        /// gets the instance of the sources for the specified zone
        /// </summary>
        /// <param name="zone"></param>
        /// <returns></returns>
        // ReSharper disable once ArrangeTypeMemberModifiers
        // ReSharper disable once UnusedMember.Global
        internal static Identities Instance(Guid zone) => Singleton<Guid, Identities>.Instance(zone, id => new Identities(id));

        /// <summary>
        /// the zone this set belongs to
        /// </summary>
        private readonly Guid _zone;
        private readonly IdentitySources _sources;

        /// <summary>
        /// this method gets called when the object is created
        /// </summary>
        /// <param name="id"></param>
        private Identities(Guid id)
        {
            _zone = id;
            _sources = IdentitySources.Instance(id);
        }
        #endregion

        protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, _zone);

        /// <summary>
        /// gets an user or identity object using the given URI
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id"></param>
        /// <param name="behavior"></param>
        /// <param name="access"></param>
        /// <returns></returns>
        internal static Identity Lookup(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access = CacheAccess.Default)
        {
            // 1st find out the zone, the identity belongs to
            var pos = id.IndexOf(':');

            var zone = context.Zone;
            if (pos >= 0)
            {
                // check, whether there is another separator
                var pos2 = id.IndexOf('\\');
                if (pos2 < pos)
                    pos = -1;
                else
                {
                    var zoneId = id.Substring(0, pos);

                    if (!Guid.TryParse(zoneId, out var zid))
                        throw new ArgumentException(Strings.InvalidZoneId, nameof(id));

                    zone = Entities.Get<Zone>(context, zid, behavior);
                }
            }

            return zone?.Identities.Get(context, id.Substring(pos + 1), behavior, access);
        }

        /// <summary>
        /// loads the specified identity object
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id"></param>
        /// <param name="behavior"></param>
        /// <param name="access"></param>
        /// <returns></returns>
        public override Identity Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            foreach (var source in _sources.List(context.Elevated,
                behavior == CacheBehavior.Default ? CacheBehavior.Stale : behavior))
                if (source.Enabled)
                    if (id.StartsWith(source.Name + ":"))
                        return source.Identities.Get(context, id, behavior, access);

            return null;
        }

        /// <summary>
        /// lists all identities of all enabled authentication sources
        /// </summary>
        /// <param name="context"></param>
        /// <param name="behavior"></param>
        /// <param name="access"></param>
        /// <returns></returns>
        public override IEnumerable<Identity> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            foreach (var source in _sources.List(context.Elevated, behavior == CacheBehavior.Default ? CacheBehavior.Stale : behavior))
                if (source.Enabled)
                    foreach (var identity in source.Identities.List(context, behavior, access))
                        yield return identity;
        }
    }
}
