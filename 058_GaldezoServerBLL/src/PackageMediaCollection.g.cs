using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Cache;
using Galdezo.Common;

namespace Galdezo.Server.BLL
{
	#region Entities
	using Galdezo.Server.DAL;

	#pragma warning disable 1591
	#pragma warning disable 0612
	#pragma warning restore 0612
	#pragma warning restore 1591
	#endregion

	#region Collections
	#pragma warning disable 1591
	public class PackageMediaCollection : EntitySet<Guid, PackageMedia>
	{
		private readonly Guid parentID;
		private readonly EntityAttributes attributes;

		#region Parent
		protected override IEntity Parent
		{
			get { return Entities.Get<Package>(EnvironmentContext.Current?.Elevated, this.parentID, CacheBehavior.Stale, CacheAccess.Read); }
		}

		protected internal override AuthorizationType Authorization
		{
			get { return AuthorizationType.Parent; }
		}
		#endregion

		private PackageMediaCollection(Guid parentID)
		{
			this.parentID = parentID;
			this.attributes = EntityAttributes.Instance(parentID);
		}

		internal static PackageMediaCollection Instance(Guid parentID)
		{
			return Singleton<Guid, PackageMediaCollection>.Instance(parentID, p => new PackageMediaCollection(p));
		}
		
		public override void Add(EnvironmentContext context, PackageMedia entity)
		{
			if (entity.parentId != Guid.Empty)
				throw new ArgumentException("Entity already belongs to a parent.", nameof(entity));

			entity.parentId = this.parentID;
			entity.Commit(context);
		}

		public override PackageMedia Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
		{
			EntityAttribute attribute;
			if ((attribute = this.attributes.Get(context.Elevated, PackageMedia.ID_MARKER + id.ToString(), behavior, access)) == null || !attribute.System)
				return null;
		
			var entity = new PackageMedia(attribute);
			if (!entity.Authorized(context, "Read"))
				throw new RestAccessDeniedException();
			
			return entity;
		}

		public override IEnumerable<PackageMedia> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
		{
			foreach (EntityAttribute attribute in this.attributes.List(context.Elevated, behavior, access))
			{
				if (!attribute.System || !attribute.ID.StartsWith(PackageMedia.ID_MARKER))
					continue;
		
				PackageMedia entity;
				if (!(entity = new PackageMedia(attribute)).Authorized(context, "List"))
					continue;
		
				yield return entity;
			}
		}
	}
	#pragma warning restore 1591
	#endregion
}
