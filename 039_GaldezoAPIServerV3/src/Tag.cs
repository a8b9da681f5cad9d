/*
 * Describes a tag with an editable name, type, description, color and icon, plus Builtin and
 * Managed flags that callers can only read. Entities and AuditingEvents give per-tag wrappers that
 * are built anew on each access.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;

	[RestResource(Name = "Galdezo.Server.BLL.Tag", Type = RestResourceType.Entity)]
	public class Tag: Entity<Guid>
	{
		[RestProperty()]
		public String Name {
			get;
			set;
		}
		[RestProperty()]
		public TagType Type {
			get;
			set;
		}
		[RestProperty()]
		public String Description {
			get;
			set;
		}
		[RestProperty()]
		public String Color {
			get;
			set;
		}
		[RestProperty()]
		public Content Icon {
			get;
			set;
		}
		[RestProperty()]
		public Boolean Builtin {
			get;
			protected set;
		}
		[RestProperty()]
		public Boolean Managed {
			get;
			protected set;
		}
		public TagEntities Entities {
			get
			{
				return new TagEntities(client, path);
			}
		}
		public Events AuditingEvents {
			get
			{
				return new Events(client, path, EventKind.Auditing);
			}
		}
		public Tag()
			: base()
		{
		}
		public Tag(Guid id)
			: base(id)
		{
		}
		public Tag Patch(HashSet<String> changes)
		{
			// Sends this instance as the payload.
			return this.Patch(this, changes);
		}
		public Tag Patch(Tag data, HashSet<String> changes)
		{
			// Updates go to the '/metadata' sub-path, matching Tags.Patch and Tags.Get, while
			// Delete below uses the bare tag path.
			return this.client.Patch<Tag>(this.path + "/metadata", data, changes.ToArray());
		}
		public void Delete()
		{
			this.client.Delete(this.path);
		}
	}
}
