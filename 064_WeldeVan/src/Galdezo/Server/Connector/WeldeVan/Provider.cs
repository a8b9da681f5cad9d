/*
 * Pull connector that hands its work to a backend object chosen lazily. The first call to Get,
 * List, Create, GetPackage or OpenResourceStream runs ProviderBase.DetectBackend, which queries
 * the version endpoint under the configured url, and the result is stored in _factory. Initialize
 * must run before that first call, because detection reads ProviderConfig. If detection returns
 * null, those calls return null (List returns an empty set with count zero), and detection runs
 * again on the next call. Categories and tags come from the base class.
 */
using Galdezo.Server.Connector;
using Galdezo.API.Service.V3;
using Galdezo.Cache;
using Galdezo.Json;
using System;
using System.IO;
using Category = Galdezo.Server.Connector.Category;
using Tag = Galdezo.Server.Connector.Tag;

namespace Galdezo.Server.Connector.WeldeVan
{
	public class Provider : ConnectorPull<Provider.Config>
	{
		/// <summary>
		/// Under OptIn only fields marked with JsonProperty are read, and url, username and
		/// password must be present; NTLM stays off unless the setting is given.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class Config
		{
			[JsonProperty(Required = true)]
			internal Uri url;
			[JsonProperty(Required = true)]
			internal string username;
			[JsonProperty(Transform = true, Required = true)]
			internal string password;
			[JsonProperty]
			internal bool useNtlmAuthentication = false;
		}
		private Config _config;
		private readonly CacheDictionary<Guid, Resource> Cache = new CacheDictionary<Guid, Resource>(300, false);
		public override FeatureFlags Features => FeatureFlags.IsPull | FeatureFlags.NotifySync;
		public override bool                            UseQuery => true;
		public Provider()
		{
		}
		protected override void Initialize(Config config)
		{
			_config = config;
		}
		internal Config ProviderConfig => _config;
		/// <summary>
		/// Stays null until a detection returns a backend; each of the five entry points repeats
		/// the same null check before using it.
		/// </summary>
		private ProviderBase _factory;
		internal Stream OpenResourceStream(ConnectorContext context, string id)
		{
			if(_factory == null) 
				_factory = ProviderBase.DetectBackend(this);
			
			return _factory?.OpenStream(context, id);
		}
		internal Package GetPackage(ConnectorContext context, string id)
		{
			if(_factory == null) 
				_factory = ProviderBase.DetectBackend(this);
			
			return _factory?.CreatePackage(context, id);
		}
		/// <summary>
		/// The settings are not used, so this returns the same package as GetPackage for the same
		/// id.
		/// </summary>
		public override Package Create(ConnectorContext context, string id, System.Collections.Generic.IEnumerable<Setting> settings)
		{
			if(_factory == null) 
				_factory = ProviderBase.DetectBackend(this);
			
			return _factory?.CreatePackage(context, id);
		}
		public override Resource Get(ConnectorContext context, string id)
		{
			if(_factory == null) 
				_factory = ProviderBase.DetectBackend(this);
			
			return _factory?.GetResource(context, id);
		}
		/// <summary>
		/// If the version request throws during detection, the exception leaves this method, as it
		/// does from the other entry points.
		/// </summary>
		public override ResultSet List(ConnectorContext context, int skip, int top, QueryFilters filters, System.Collections.Generic.IEnumerable<string> search, System.Collections.Generic.IList<QuerySort> sorting)
		{
			if(_factory == null) 
				_factory = ProviderBase.DetectBackend(this);
			
			// These defaults make a missing backend produce an empty ResultSet rather than null.
			System.Collections.Generic.IEnumerable<Resource> items = new Resource[] { };
			int                                                                itemsCount = 0;
			if(_factory != null) {
				// The count is whatever the backend assigns to its out parameter, not the number
				// of items returned.
				items           = _factory.ListResources(context, skip: skip, top: top, filters: filters, search: search, sorting: sorting, out itemsCount);
			}
			return new ResultSet(itemsCount, items);
		}
		public override System.Collections.Generic.IEnumerable<Category> GetCategories(ConnectorContext context)
		{
			return base.GetCategories(context);
		}
		public override System.Collections.Generic.IEnumerable<Tag> GetTags(ConnectorContext context)
		{
			return base.GetTags(context);
		}
	}
}
