/*
 * Wraps a print queue read from a WMI ManagementObject as a connector resource that is always
 * reported valid. The constructor takes the queue name from the object, builds a cache key, and
 * asks the provider for a version id. Create then passes that key and the settings to the version
 * to build the package.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Management;
using Galdezo.Server.Connector.KeyValues;

namespace Galdezo.Server.Connector.MicrosoftPrintServer
{
	public class Resource : Server.Connector.Resource
	{
		readonly Provider provider;
		readonly string cachekey;
		readonly string _ID;
		readonly string _Name;
		readonly string _Type;

		public override string ID
		{
			get { return _ID; }
		}

		public override Stream Icon
		{
			get { return provider.GetResourceIcon(); }
		}
		public override string Name
		{
			get { return _Name; }
		}
		public override string Type
		{
			get { return _Type; }
		}
		public override ResourceState State
		{
			get { return ResourceState.Valid; }
		}

		public Resource(Provider provider, ManagementObject data, string id)
		{
			this.provider = provider;

			this._ID = id;

			this._Name = data[@"Name"].ToString();
			this._Type = @"Queue";

			// The key combines provider id and resource id, so two providers that share a resource
			// id still get different keys.
			this.cachekey = string.Format(@"Liquity_MicrosoftPrintServer_{0}_{1}", provider.ProviderId, ID);

			Version = new ResourceVersion(provider, this, provider.CreateVersion(this.cachekey), null, DateTime.MinValue);
		}

		public override Package Create(ConnectorContext context, IEnumerable<Setting> settings)
		{
			return new Package(ID, Name, Type)
			{
				Icon = Icon,
				Enabled = true,
				Offline = true,
				Web = false,
				Version = (Version as ResourceVersion).Create(context, cachekey, settings)
			};
		}
	}
}
