/*
 * Wraps a pull-direction connector record and forwards lookups, listings, options, updates,
 * categories and tags to the plug-in provider returned by EnsureConnector. The provider is fetched
 * again on each call. When it is not a pull provider, most methods return null, ListResults
 * returns an empty set, and the category and tag lists return empty arrays. Default rewrites
 * Content attributes so each one refers to a request registered in the issuer's state, and
 * CreatePackage runs ProcessPackage on every package the provider creates.
 */
using System;
using System.Collections.Generic;
using Galdezo.Server.Connector;
using Galdezo.Satellite.DAL;
using Galdezo.Cache;

namespace Galdezo.Satellite.BLL
{
	public class ConnectorPull : Connector
	{
		internal ConnectorPull(DAL.Connector connector) : base(connector)
		{
		}

		internal override void Default(ZonedConnectorContext context, List<global::Galdezo.Server.Connector.Attribute> attributes)
		{
			for (int i =0; i < attributes.Count; i++)
			{
				if (!(attributes[i].Entity is global::Galdezo.Server.Connector.Content content)) continue;
				var contentHash = new ContentRequest(context, content);
				// The value returned by Register identifies the registered ContentRequest, and its
				// string form replaces the original content ID while the filename, size and hash
				// are kept.
				var hash = context.Issuer.State.Register(contentHash);
				attributes[i].Entity = new global::Galdezo.Server.Connector.Content(hash.ToString(), content.Filename, content.Size, content.Hash);
			}
		}

		protected global::Galdezo.Server.Connector.ConnectorPull GetProvider()
		{
			return EnsureConnector() as global::Galdezo.Server.Connector.ConnectorPull;
		}

		internal global::Galdezo.Server.Connector.Package CreatePackage(ZonedConnectorContext context, String id, IEnumerable<global::Galdezo.Server.Connector.Setting> settings)
		{
			var package = GetProvider().Create(context, id, settings);

			ProcessPackage(context, package);

			return package;
		}

		internal OptionSet GetOptions(ZonedConnectorContext context, String type)
		{
			return (GetProvider()?.Options(context, type));
		}

		internal Resource GetResource(ZonedConnectorContext context, String key)
		{
			return (GetProvider()?.Get(context, key));
		}

		internal ResultSet ListResults(ZonedConnectorContext context, int page, int size, QueryFilters filters, IEnumerable<String> searches, IList<QuerySort> sorts)
		{
			var connector = GetProvider();
			if (connector == null) return new ResultSet();
			// Providers without query support get the parameterless List, so paging, filters,
			// searches and sorts are ignored for them.
			if (connector.UseQuery)
				return connector.List(context, page, size, filters, searches, sorts);
			return connector.List(context);
		}


		internal IEnumerable<ResourceSync> GetUpdates(ZonedConnectorContext context, IEnumerable<PackageSync> state, SynchronizeFlags flags)
		{
			return GetProvider()?.Updates(context, state, flags);
		}
		
		internal IEnumerable<Category> ListCategories(ZonedConnectorContext context)
		{
			return GetProvider()?.GetCategories(context) ?? new Category[0];
		}

		internal IEnumerable<Tag> ListTags(ZonedConnectorContext context)
		{
			return GetProvider()?.GetTags(context) ?? new Tag[0];
		}
	}
}
