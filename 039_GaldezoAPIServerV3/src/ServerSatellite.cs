/*
 * Server variant with no members of its own, tagged with its own REST resource name.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;

	[RestResource(Name = "Galdezo.Server.BLL.ServerSatellite", Type = RestResourceType.Entity)]
	public class ServerSatellite: Server
	{
		public ServerSatellite()
			: base()
		{
		}
		public ServerSatellite(Guid id)
			: base(id)
		{
		}
	}
}
