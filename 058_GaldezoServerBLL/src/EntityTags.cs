/*
 * Links tags to one parent entity, keeping one shared instance per parent guid and storing each
 * link as a parent/tag row in the data layer. The user-facing Add and Remove reject managed tags
 * and then call ManagedAdd or ManagedRemove. Those two skip the authorization check for managed
 * tags, so internal callers can attach them, while unmanaged tags still need authorization on the
 * parent. This class holds only link ids; Tag objects are resolved through the tag collection of
 * the zone that contains the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;

using Dal = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL {
	public class EntityTags : EntityCollection<Guid, Tag> {
		Guid guid;
		/// <summary>
		/// Tag types allowed on this parent; adding any other type is rejected, and GetAssignable
		/// filters on the same list.
		/// </summary>
		readonly TagType[] types;

		protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
		
		internal static EntityTags Instance(Guid guid, TagType[] types) {
			return Singleton<Guid, EntityTags>.Instance(guid, v => new EntityTags(v, types));
		}

		public override IEntity Parent => Entities.Get(guid);

		EntityTags(Guid guid, TagType[] types) {
			this.guid = guid;
			this.types = types;
		}

		public void ManagedAdd(EnvironmentContext context, Tag entity) {
			if(!entity.Managed && !Authorized(context, ""))
				throw new RestAccessDeniedException();

			if(!types.Contains(entity.Type))
				throw new RestBadRequestException("This tag type is invalid for the current entity");

			try {
				Dal.EntityTags.Add(new Dal.EntityTag {Parent = guid, Tag = entity.ID});
			} catch(DalException ex) {
				// A link that already exists becomes a REST duplicate error; other data-layer
				// errors propagate unchanged.
				if(ex is DalDuplicateException)
					throw new RestDuplicateResourceException("");

				throw;
			}
		}

		public override void Add(EnvironmentContext context, Tag entity) {
			if(entity.Managed)
				throw new RestException(HttpStatusCode.BadRequest, "Cannot create a managed tag from user context", "");

			ManagedAdd(context, entity);
		}

		public void ManagedRemove(EnvironmentContext context, Tag entity) {
			if(!entity.Managed && !Authorized(context, ""))
				throw new RestAccessDeniedException();

			Dal.EntityTags.Remove(new Dal.EntityTag {Parent = guid, Tag = entity.ID});
		}

		public override void Remove(EnvironmentContext context, Tag entity) {
			if(entity.Managed)
				throw new RestException(HttpStatusCode.BadRequest, "Cannot remove managed tags by user", "");

			ManagedRemove(context, entity);
		}

		/// <summary>
		/// Reads this parent's link ids, then lets the zone's tag collection turn them into Tag
		/// objects with the same cache settings.
		/// </summary>
		public override IEnumerable<Tag> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read) {
			return Parent.Find<Zone>().Tags.List(context, Dal.EntityTags.List(guid, behavior), behavior, access);
		}

		[RestOperation(Type = RestOperationKind.Function)]
		public IEnumerable<Tag> GetAssignable() {
			// This is an iterator, so the assigned set is read only when enumeration begins; the
			// zone's tags are then filtered to those that are unmanaged, not yet linked and of an
			// allowed type.
			var assigned = new HashSet<Guid>(Dal.EntityTags.List(guid, CacheBehavior.Valid));

			foreach(var i in Parent.Find<Zone>().Tags.List(EnvironmentContext.Current)) {
				if(i.Managed)
					continue;
				if(assigned.Contains(i.ID))
					continue;
				if(!types.Contains(i.Type))
					continue;
				yield return i;
			}
		}

		public override Tag Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access) {
			var zone = Parent.Find<Zone>();
			// Linear scan of the link ids; an id that is not linked to this parent returns null
			// even if the tag exists elsewhere in the zone.
			foreach(var i in Dal.EntityTags.List(guid, behavior)) {
				if(i.Equals(id))
					return zone.Tags.Get(context, id, behavior, access);
			}

			return null;
		}
	}
}
