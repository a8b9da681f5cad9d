/*
 * Push connector entity that adds no members to Connector besides constructors forwarding to the
 * base.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.ConnectorPush")]
	public class ConnectorPush : Connector
	{
		public ConnectorPush() { }

		public ConnectorPush(Guid id) : base(id) { }

		public ConnectorPush(Connector connector) : base(connector) { }
	}
}
