/*
 * Entity with no REST properties of its own; Servers and Zones each build a fresh wrapper under
 * this entity's path on every access.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;

	public class System: Entity<Guid>
	{
		public Servers Servers
		{
			get
			{
				return new Servers(client, path);
			}
		}
		public Zones Zones
		{
			get
			{
				return new Zones(client, path);
			}
		}
		public System()
			: base()
		{
		}
		public System(Guid id)
			: base(id)
		{
		}
	}
}
