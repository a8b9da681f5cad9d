/*
 * Serves the views of a tenant and its related tenants, where the first ID in the list is the
 * owning agency. Records come from the data layer through an EntityCache that wraps each one in a
 * View, and Get and List both check Read authorization before returning anything.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
	public class Views : EntitySet<Guid, View>
	{
		internal static Views Load(Guid[] tenantIds)
		{
			// Instances are keyed only by the first tenant ID, so the remaining IDs are not part
			// of the key; an empty array throws because index 0 is read.
			return Singleton<Guid, Views>.Instance(tenantIds[0], (_) => new Views(tenantIds));
		}

		private readonly Guid agencyId;
		private readonly HashSet<Guid> agencyIds;
		private readonly EntityCache<Guid, DAL.View, View> cache;

		protected override IEntity Parent { get { return Entities.Get(EnvironmentContext.Current?.Elevated, agencyId); } }

		Views(Guid[] tenantIds)
		{
			agencyId = tenantIds[0];
			agencyIds = new HashSet<Guid>(tenantIds);
			cache = new EntityCache<Guid, DAL.View, View>(14400, 64, CreateEntity);
		}

		private View CreateEntity(DAL.View dal)
		{
			return new View(dal, agencyId);
		}

		public override void Add(EnvironmentContext context, View entity)
		{
			Guid agencyId = entity.agencyID;

			// Only a view with no agency yet may be added; it is then assigned to this set's
			// owning agency and committed.
			if (!agencyId.Equals(Guid.Empty))
				throw new ArgumentException("You cannot change the agency of a resource", "agencyID");

			entity.agencyID = this.agencyId;
			entity.Commit(context);
		}

		public override View Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			View entity = cache.Get(DAL.Views.Get(id, behavior, access));

			// A view outside these tenants returns null, the same as a missing one, rather than an
			// access error.
			if ( entity != null && agencyIds.Contains(entity.agencyID) )
			{
				if (!entity.Authorized(context, AccessType.Read))
					throw new RestAccessDeniedException();

				return entity;
			}

			return null;
		}

		public override IEnumerable<View> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Runs lazily: the query and the authorization filter execute only when the result is
			// enumerated.
			foreach (View entity in Authorized(context, AccessType.Read, cache.List(DAL.Views.List(agencyIds, behavior, access))))
				yield return entity;
		}
	}
}
