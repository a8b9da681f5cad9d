/*
 * Wraps a push-direction connector record. Default replaces each Content attribute with a
 * PushedContent that carries only the ID and filename. UpdatePackage processes a non-null package,
 * then passes it with the state string to the push provider's Update. PushedContent opens its data
 * only when asked, through a channel on the issuer of a zoned context.
 */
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

		protected global::Galdezo.Server.Connector.ConnectorPush GetProvider()
		{
			return EnsureConnector() as global::Galdezo.Server.Connector.ConnectorPush;
		}
		
		internal override void Default(ZonedConnectorContext context, List<global::Galdezo.Server.Connector.Attribute> attributes)
		{
			for (var i=0; i<attributes.Count; i++)
			{
				if (!(attributes[i].Entity is global::Galdezo.Server.Connector.Content content)) continue;
				attributes[i].Entity = new PushedContent(content.ID.ToString(), content.Filename);
			}
		}
		
		internal SyncReport UpdatePackage(ZonedConnectorContext context, String state, global::Galdezo.Server.Connector.Package package)
		{
			if (package != null) ProcessPackage(context, package);
			return (GetProvider()?.Update(context, state, package));
		}

		internal class PushedContent : global::Galdezo.Server.Connector.Content
		{
			internal PushedContent(String id, String filename)
			{
				ID = id;
				Filename = filename;
			}

			public override Stream GetStream(ConnectorContext context)
			{
				// Only zoned contexts carry an issuer, so any other context, or a missing issuer,
				// yields a null stream rather than an exception.
				if(!(context is ZonedConnectorContext zonedContext)) return null;
				var issuer = zonedContext.Issuer;
				if(issuer == null) return null;
				return issuer.OpenChannel(ObfuscatedStrings.Decode("", 58737), ID);
			}
		}
	}
}
