/*
 * Describes a setting identified by a string key. Force and Value are writable, while Inherited is
 * read-only to callers. Patch sends to the setting's own path and Delete removes it there.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;

	[RestResource(Name = "Galdezo.Server.BLL.Setting", Type = RestResourceType.Entity)]
	public class Setting: Entity<String>
	{
		[RestProperty()]
		public Boolean Force {
			get;
			set;
		}
		[RestProperty()]
		public Boolean Inherited {
			get;
			protected set;
		}
		[RestProperty()]
		public Object Value {
			get;
			set;
		}
		public Setting()
			: base()
		{
		}
		public Setting(String id)
			: base(id)
		{
		}
		public Setting Patch(HashSet<String> changes)
		{
			// Passes itself as the payload with the listed property names.
			return this.Patch(this, changes);
		}
		public Setting Patch(Setting data, HashSet<String> changes)
		{
			return this.client.Patch<Setting>(this.path, data, changes.ToArray());
		}
		public void Delete()
		{
			this.client.Delete(this.path);
		}
	}
}
