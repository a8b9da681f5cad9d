/*
 * Wraps another ConnectorPush, reusing its ConfigType and Features and forwarding updates to an
 * RpcSatelliteServer. Before forwarding, Update walks the package's version filters and every
 * action set. Any attribute whose entity is a ConnectorPush.PushContent is replaced in place by a
 * Connector.Content carrying the same ID, filename, size and hash. The caller's package object is
 * therefore modified, not copied.
 */
using System;
using System.Collections.Generic;
using Galdezo.Server.BLL.Rpc;
using Galdezo.Server.Connector;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class ConnectorPushRemote : Galdezo.Server.Connector.ConnectorPush
	{
		readonly RpcSatelliteServer satellite;
		readonly Galdezo.Server.Connector.ConnectorPush push;

		public override Type ConfigType => push.ConfigType;
		public override FeatureFlags Features => push.Features;

		public ConnectorPushRemote(RpcSatelliteServer server, Galdezo.Server.Connector.ConnectorPush provider)
		{
			this.satellite = server;
			this.push = provider;
		}

		public override void Initialize(object config)
		{
		}

		void Report_AttributeAttachments(ConnectorContext c, List<Galdezo.Server.Connector.Attribute> attributes)
		{
			for(int i = 0; i < attributes.Count; i++)
			{
				// Entities of any other type leave `as` with null and are left untouched.
				var content = attributes[i].Entity as ConnectorPush.PushContent;
				if (content == null)
					continue;

				// Assigning into the list slot changes the package the caller holds, so the
				// rewrite is visible after Update returns.
				attributes[i].Entity = new Galdezo.Server.Connector.Content(content.ID, content.Filename, content.Size, content.Hash);
			}
		}

		void Report_Filters(ConnectorContext c, Galdezo.Server.Connector.Filters filters)
		{
			// Filters
			foreach (var f in filters.Sets)
			{
				foreach (var fi in f.Filters)
				{
					// Attributes
					Report_AttributeAttachments(c, fi.Attributes);
				}
			}
		}

		/// <summary>
		/// Each action's own attributes and filters are rewritten, then the set-level filters if
		/// the set has any.
		/// </summary>
		void Report_Actions(ConnectorContext c, Galdezo.Server.Connector.ActionSet set)
		{
			// Actions
			foreach (var a in set.Actions)
			{
				// Attributes
				Report_AttributeAttachments(c, a.Attributes);

				// Filters
				Report_Filters(c, a.Filters);
			}

			// Filters
			if (set.Filters != null)
				Report_Filters(c, set.Filters);
		}

		internal void Report_GetActions(ConnectorContext c, Galdezo.Server.Connector.Package p)
		{
			// Version-level filters are handled first, then every action set; the order does not
			// matter because each replacement is independent.
			var filters = p.Version.Filters;

			// Filters
			if (filters != null)
				Report_Filters(c, p.Version.Filters);

			// Actions
			foreach (var action in p.Version.ActionSets)
				Report_Actions(c, action);
		}

		public override SyncReport Update(Galdezo.Server.Connector.ConnectorContext context, string id, Galdezo.Server.Connector.Package package)
		{
			// A null package skips the rewrite but is still forwarded to the satellite.
			if (package != null)
				Report_GetActions(context as ConnectorContext, package);

			return satellite.ConnectorPush_Update(context, id, package);
		}
	}
}
