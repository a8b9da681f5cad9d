/*
 * Exposes the teams of one zone as a REST entity set: one instance per zone, team records read
 * from the data layer and mapped to cached Team objects, with a read check on each lookup and a
 * list check on listings. New teams are bound to the zone before they are committed.
 */
using System;
using System.Collections.Generic;

using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class Teams : EntitySet<Guid, Team>
    {
        #region Members

        private readonly Guid zone;
        #endregion

        #region Constructors

        /// <summary>
        /// One shared instance per zone id, created on first request.
        /// </summary>
        internal static new Teams Instance(Guid zone) => Galdezo.Common.Singleton<Guid, Teams>.Instance(zone, x => new Teams(x));

        protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, zone);

        #endregion

        #region Constructors

        private Teams(Guid zone)
        {
            this.zone = zone;
        }

        #endregion

        #region Methods

        public override void Add(EnvironmentContext context, Team entity)
        {
            // A team that already carries a parent is refused, so Add never moves a team from one
            // zone to another.
            while (entity.ParentID != Guid.Empty)
                throw new ArgumentException("Entity Zone must be empty!", "entity");
            entity.ParentID = zone;
            entity.Commit(context);
        }

        #endregion

        #region Fields
        // Static

        private static readonly EntityCache<Guid, DAL.Team, Team> cache = new EntityCache<Guid, DAL.Team, Team>(14400, 256);
        #endregion

        #region Methods

        internal static Team GetInternal(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // Unlike Get, this does not check that the team belongs to this set's zone; a missing
            // record gives null, and an unauthorized one throws.
            if (!(cache.Get(DAL.Teams.Get(id, behavior, access)) is Team team))
                return null;
            if (!team.Authorized(context, "read"))
                throw new RestAccessDeniedException();
            return team;
        }

        public override Team Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // A team from another zone is reported as not found rather than denied.
            if (!(cache.Get(DAL.Teams.Get(id, behavior, access)) is Team team) || !team.ParentID.Equals(zone))
                return null;
            if (!team.Authorized(context, "read"))
                throw new RestAccessDeniedException();
            return team;
        }

        public override IEnumerable<Team> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (Team team in Authorized(context, "list", cache.List(DAL.Teams.List(zone, behavior, access))))
                yield return team;
        }

        #endregion
    }
}
