/*
 * Exposes the devices of the zone that match one context, looked up through a cached instance per
 * context id. The parent Context is resolved from the entity cache on each access to Parent. Get
 * and List both read from the zone's device collection and keep only devices the context's Match
 * accepts, so a device outside the context appears as null or is left out.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class ContextDevices : EntityCollection<Guid, Device>
	{
		static internal ContextDevices Get(Guid context)
		{
			// Keyed by the context Guid, with the lambda building the collection when Singleton
			// needs one.
			return Galdezo.Common.Singleton<Guid, ContextDevices>.Instance(context, (id) => new ContextDevices(id));
		}

		Guid contextId;

		protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

		public override IEntity Parent => Entities.Get<Context>(contextId, CacheBehavior.Default, CacheAccess.Read);

		private ContextDevices(Guid contextId)
		{
			this.contextId = contextId;
		}

		public override Device Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			var c = Parent as Context;

			// Lookup goes through the zone rather than this collection, so the match check below
			// is what limits results to this context.
			var device = context.Zone.Devices.Get(context, id, behavior, access);
			if (device == null)
				return null;

			// Ensure we're also a match (compensate for filtering)
			if (!c.Match(null, device))
				return null;

			return device;
		}

		public override IEnumerable<Device> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			var parentContext = Parent as Context;
			var zone = context.Zone;

			// List is lazy; devices are filtered as the caller enumerates.
			foreach (var entry in zone.Devices.List(context, behavior, access))
				if (parentContext.Match(null, entry, null, null, RestFilterFlags.Default | RestFilterFlags.Default))
					yield return entry;
		}
	}
}
