/*
 * Entity attribute keyed by a string id that links to a Guid-keyed entity and carries a free-form
 * Settings dictionary.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.EntityAttribute")]
	public class EntityAttribute : Entity<string>
	{
		/// <summary>
		/// Hides the inherited ID so the REST layer treats it as read-only, while still reading and
		/// writing base.ID.
		/// </summary>
		[RestProperty(Access = RestPropertyAccessFlags.Read)]
		public new string ID
		{
			get { return base.ID; }
			set { base.ID = value; }
		}

		[RestProperty]
		public EntityType Type { get; protected set; }

		[RestProperty]
		public Entity<Guid> Link { get; set; }

		[RestProperty]
		public Dictionary<string, object> Settings { get; set; }

		public EntityAttribute() { }

		public EntityAttribute(string id) : base(id) { }

		public EntityAttribute Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public EntityAttribute Patch(EntityAttribute data, HashSet<string> changes)
		{
			// Posts to path + "/patch", as Category does.
			return client.Patch<EntityAttribute>(path + "/patch", data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}
}
