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
	public class PackageShortcuts : EntitySet<string, PackageShortcut>
	{
		private readonly Guid parentID;
		private readonly EntityAttributes attributes;

		#region Parent
		protected override IEntity Parent
		{
			get { return Entities.Get<PackageSnapshot>(EnvironmentContext.Current?.Elevated, this.parentID, CacheBehavior.Stale, CacheAccess.Read); }
		}

		protected internal override AuthorizationType Authorization
		{
			get { return AuthorizationType.Parent; }
		}
		#endregion

		private PackageShortcuts(Guid parentID)
		{
			this.parentID = parentID;
			this.attributes = EntityAttributes.Instance(parentID);
		}

		internal static PackageShortcuts Instance(Guid parentID)
		{
			return Singleton<Guid, PackageShortcuts>.Instance(parentID, p => new PackageShortcuts(p));
		}
		
		public override void Add(EnvironmentContext context, PackageShortcut entity)
		{
			if (entity.ParentID != Guid.Empty)
				throw new ArgumentException("Entity already belongs to a parent.", nameof(entity));

			entity.ParentID = this.parentID;
			entity.Commit(context);
		}

		private EntityAttribute EmptyAttribute(CacheAccess access)
		{
			var values = new Galdezo.Server.DAL.EntityAttribute(PackageShortcut.IDPrefix + "<empty>") {Link = null, System = true, Parent = this.parentID, Type = 0};
			return new EntityAttribute(values.InstanceSelf<Galdezo.Server.DAL.EntityAttribute>(access));
		}

		public override PackageShortcut Get(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
		{
			EntityAttribute attribute;
			if ((((attribute = this.attributes.Get(context.Elevated, PackageShortcut.IDPrefix + id, behavior, access)) == null) && (id.Equals("Updates"))))
				attribute = this.EmptyAttribute(access);

			if (attribute == null || !attribute.System)
				return null;
		
			var entity = new PackageShortcut(attribute);
			if (!entity.Authorized(context, "Read"))
				throw new RestAccessDeniedException();
			
			return entity;
		}

		public override IEnumerable<PackageShortcut> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
		{
			bool first = false;
			PackageShortcut entity;

			foreach (EntityAttribute attribute in this.attributes.List(context.Elevated, behavior, access))
			{
				if (!attribute.System || !attribute.ID.StartsWith(PackageShortcut.IDPrefix))
					continue;
		
				if ((entity = new PackageShortcut(attribute)).ID.Equals("<empty>"))
					first = true;
			
				if (!entity.Authorized(context, "Read"))
					continue;
		
				yield return entity;
			}

			if ((!first) && ((entity = new PackageShortcut(this.EmptyAttribute(access))).Authorized(context, "Read")))
				yield return entity;
		}
	}
	#pragma warning restore 1591
	#endregion
}
