/*
 * Serves the tags whose parent is one of a given set of ids. The first id is the zone where new
 * tags are placed. Tag objects come from a shared entity cache built over data-layer lookups.
 * Every read is checked for authorization, and list results are filtered by it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class Tags : EntitySet<Guid, Tag>
	{
		// The actions checked on the tags of a zone.
		private const string ACTION_READ = "read";
		private const string ACTION_LIST = "list";

		private static readonly EntityCache<Guid, DAL.Tag, Tag> cache = new EntityCache<Guid, DAL.Tag, Tag>(240 * 60, 256);
		
		internal static Tags Get(params Guid[] ids)
		{
			// The instance is obtained by the first id only, while the factory receives the whole
			// id array.
			return Singleton<Guid, Tags>.Instance(ids[0], _ => new Tags(ids));
		}

		protected override IEntity? Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, zone);
		
		private readonly Guid zone;
		private readonly HashSet<Guid> ids;

		private Tags(Guid[] ids)
		{
			// The first id becomes the zone for added tags; the full set decides which parents are
			// visible through this collection.
			zone = ids[0];
			this.ids = new HashSet<Guid>(ids);
		}

		public override void Add(EnvironmentContext context, Tag entity)
		{
			// Only tags without a parent may be added; the zone is assigned before the commit runs
			// its own authorization.
			if (entity.eParent != Guid.Empty) throw new ArgumentException("ERROR_TAG_ZONE_ASSIGNING", nameof(entity));
			entity.eParent = zone;
			entity.Commit(context);
		}

		/// <summary>
		/// Unlike the instance Get, this does not check the tag's parent against an id set, only
		/// read authorization.
		/// </summary>
		internal static Tag? GetById(EnvironmentContext? context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			var tag = cache.Get(DAL.Tags.Get(id, behavior, access));
			if (tag == null) return null;
			if (!tag.Authorized(context, ACTION_READ)) throw new RestAccessDeniedException();
			return tag;
		}
		
		public override Tag? Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			var tag = cache.Get(DAL.Tags.Get(id, behavior, access));
			// A tag outside this collection's parents is treated as missing rather than as an
			// access error.
			if ((tag == null) || !ids.Contains(tag.eParent)) return null;
			if (!tag.Authorized(context, ACTION_READ)) throw new RestAccessDeniedException();
			return tag;
		}

		public override IEnumerable<Tag> List(EnvironmentContext? context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
		{
			// The data layer lists by parent ids, and unauthorized tags are then dropped from the
			// sequence.
			foreach (var tag in Authorized(context, ACTION_LIST, cache.List(DAL.Tags.List(ids, behavior, access)))) yield return tag;
		}
		internal IEnumerable<Tag> List(EnvironmentContext? context, IEnumerable<Guid> ids, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
		{
			var list = new HashSet<Guid>(ids);
			// An empty filter returns nothing instead of the whole list; otherwise the full
			// authorized list is filtered in memory.
			if (list.Count == 0) yield break;
			foreach (var tag in List(context, behavior, access)) if (list.Contains(tag.ID)) yield return tag;
		}
	}
}
