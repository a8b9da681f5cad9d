/*
 * Presents the groups of every enabled identity source in one zone as a single collection, with
 * one shared instance per zone guid. Both lookups read the source list under the elevated context
 * and turn a Default cache request into Stale before reading. They then delegate to each source's
 * own group collection.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;

using Dal = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL {
	public class Groups : EntitySet<string, Group> {
		readonly Guid parent;

		readonly IdentitySources sources;

		internal static Groups List(Guid parent) {
			return Singleton<Guid, Groups>.Instance(parent, v => new Groups(v));
		}

		protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, parent);

		Groups(Guid parent) {
			this.parent = parent;
			sources = IdentitySources.Instance(parent);
		}

		public override Group Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access) {
			// Ids are routed by prefix, so an id like corp@admins goes to the enabled source named
			// corp. The first matching source wins, and null is returned when none matches.
			foreach(var i in sources.List(context.Elevated, behavior == CacheBehavior.Default ? CacheBehavior.Stale : behavior, CacheAccess.ReadWrite)) {
				if(!i.Enabled)
					continue;
				if(!id.StartsWith(i.Name + "@"))
					continue;

				return i.Groups.Get(context, id, behavior, access);
			}

			return null;
		}

		public override IEnumerable<Group> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read) {
			foreach(var i in sources.List(context.Elevated, behavior == CacheBehavior.Default ? CacheBehavior.Stale : behavior, CacheAccess.ReadWrite)) {
				if(!i.Enabled)
					continue;

				// Groups are concatenated in source order, and disabled sources contribute
				// nothing.
				foreach(var x in i.Groups.List(context, behavior, access))
					yield return x;
			}
		}
	}
}
