using System;
using System.Collections.Generic;
using System.IO;

using Galdezo.Satellite.DAL;

using Galdezo.Server.Connector;

namespace Galdezo.Satellite.BLL
{
	public class ConnectorPush : Connector
	{
		internal ConnectorPush (DAL.Connector connector) : base (connector)
		{
		}

		protected Server.Connector.ConnectorPush GetProvider()
		{
			return EnsureConnector() as Server.Connector.ConnectorPush;
		}
		
		internal override void V3_ReplacePackageHashWithContentGUID(ZonedConnectorContext context, List<Server.Connector.Attribute> attributes)
		{
			for (var i=0; i<attributes.Count; i++)
			{
				if (!(attributes[i].Entity is Server.Connector.Content content)) continue;
				attributes[i].Entity = new PushedContent(content.ID.ToString(), content.Filename);
			}
		}
		
		internal SyncReport UpdatePackage(ZonedConnectorContext context, String state, Server.Connector.Package package)
		{
			if (package != null) ProcessPackage(context, package);
			return (GetProvider()?.Update(context, state, package));
		}

		internal class PushedContent : Server.Connector.Content
		{
			internal PushedContent(String id, String filename)
			{
				ID = id;
				Filename = filename;
			}

			public override Stream GetStream(ConnectorContext context)
			{
				if(!(context is ZonedConnectorContext zonedContext)) return null;
				var issuer = zonedContext.Issuer;
				if(issuer == null) return null;
				return issuer.OpenChannel(ObfuscatedStrings.Decode("", 58737), ID);
			}
		}
	}
}
