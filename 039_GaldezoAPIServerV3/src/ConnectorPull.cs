using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.ConnectorPull")]
	public class ConnectorPull : Connector
	{
		/// <summary>
		/// Get a list of resources available through this pull connector.
		/// </summary>
		public Resources Resources
		{
			get
			{
				return new Resources(client, path + "/resources");
			}
		}

		public ConnectorPull() { }

		public ConnectorPull(Guid id) : base(id) { }

		public ConnectorPull(Connector connector) : base(connector) { }
	}
}
