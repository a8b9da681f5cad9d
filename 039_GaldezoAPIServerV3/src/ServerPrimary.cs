/*
 * Server variant that adds a Tasks wrapper; each access builds a new one whose path already ends
 * in '/tasks' under this server.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;

	[RestResource(Name = "Galdezo.Server.BLL.ServerPrimary", Type = RestResourceType.Entity)]
	public class ServerPrimary: Server
	{
		public ServerPrimary()
			: base()
		{
		}
		public ServerPrimary(Guid id)
			: base(id)
		{
		}
		public Tasks Tasks
		{
			get
			{
				return new Tasks(client, path + "/tasks");
			}
		}
	}
}
