namespace Galdezo.Server.BLL.Rpc
{
	using Cache;
	using Contracts;
	using Json;
	using Json.Feed;
	using Json.Rpc;
	using Json.Rpc.Clients;
	using Galdezo.Server.Connector;
	using Satellite.RPC;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.IO;
	using global::System.Reflection;
	using Tmb;

	/// <summary>
	/// Represents a local RPC service.
	/// </summary>
	public class RpcLocalPrimaryServer : RpcServer, IRpcLocalService
	{
		/// <summary>
		/// The server ID.
		/// </summary>
		private readonly Guid sid;

		/// <summary>
		/// The zone ID.
		/// </summary>
		private readonly Guid zid;

		/// <summary>
		/// The encryption contract.
		/// </summary>
		private readonly JsonObjectContract EncryptionContract;

		/// <summary>
		/// The associated TMB connection.
		/// </summary>
		private readonly TmbConnection Tmb;

		/// <summary>
		/// The associated zone.
		/// </summary>
		internal Zone Zone => Database.System.Zones.Get(EnvironmentContext.System, this.zid, CacheBehavior.Bypass);

		/// <summary>
		/// The environment settings.
		/// </summary>
		private EnvironmentScope Env;

		/// <summary>
		/// Initialize a new instance of the <see cref="RpcLocalPrimaryServer"/> class.
		/// </summary>
		/// <param name="tmb">The TMB service.</param>
		/// <param name="zid">The zone ID.</param>
		/// <param name="sid">The server ID.</param>
		internal RpcLocalPrimaryServer(TmbConnection tmb, Guid zid, Guid sid)
		{
			this.Tmb = tmb;
			this.zid = zid;
			this.sid = sid;

			this.EncryptionContract = new JsonObjectContract(System.Contract)
			{
				EnumFormat = EnumFormat.Numeric,

				Transform = EncryptionThroughContract
			};

			tmb.RegisterProvider("content", new ContentTmbProvider(zid));
		}

		/// <summary>
		/// Pings the service.
		/// </summary>
		/// <param name="echo">The value to receive.</param>
		/// <returns>Returns the given value.</returns>
		[RpcMethod]
		public string Ping(string echo)
		{
			return echo;
		}

		/// <summary>
		/// Transforms the object returned when using the <see cref="EncryptionContract"/>.
		/// </summary>
		/// <param name="direction">The encoding direction.</param>
		/// <param name="type">The runtime type.</param>
		/// <param name="name">The name.</param>
		/// <param name="value">The value.</param>
		/// <returns>Returns a string.</returns>
		private object EncryptionThroughContract(JsonDirection direction, Type type, ref string name, object value)
		{
			var s = value.ToString();

			if (direction == JsonDirection.Serialize)
			{
				if (Encryption.IsEncrypted(s))
				{
					return value;
				}

				return this.Encrypt(s);
			}

			return this.Decrypt(s);
		}

		/// <summary>
		/// Decrypts the specified string.
		/// </summary>
		/// <param name="value">The value to decrypt.</param>
		/// <returns>Returns the decrypted string.</returns>
		private string Decrypt(string value)
		{
			return Encryption.Decrypt(this.zid, this.sid, value);
		}

		/// <summary>
		/// Encrypts the specified string.
		/// </summary>
		/// <param name="value">The value to encrypt.</param>
		/// <returns>Returns the encrypted string.</returns>
		private string Encrypt(string value)
		{
			return Encryption.Encrypt(this.zid, this.sid, value);
		}

		/// <summary>
		/// Updates the server information.
		/// </summary>
		/// <param name="info">The information to update.</param>
		/// <returns>Returns the local server information.</returns>
		[RpcMethod]
		public ServerInformation UpdateInfo(ServerInformation info)
		{
			var local = Database.Server;
			var result = new ServerInformation
			{
				ID = local.ID,
				FQDN = local.FQDN,
				IP = local.IP.ToString(),
				Name = local.Name,
				URL = local.RPC,
				Version = local.Version.ToString()
			};

			using (new EnvironmentScope(EnvironmentContext.System))
			{
				var server = Servers.GetAny(EnvironmentContext.System, this.sid, CacheBehavior.Fresh, CacheAccess.ReadWrite);

				if (server is ServerSatellite)
				{
					server.Version = new Version(info.Version);
					server.IP = global::System.Net.IPAddress.Parse(info.IP);
					server.URL = info.URL;
					server.FQDN = info.FQDN;
					server.Commit(EnvironmentContext.System);
				}

				result.Settings = new Dictionary<string, dynamic>();

				if (info.Settings != null)
				{
					foreach (var kvp in info.Settings)
					{
						if (kvp.Key?.IndexOf(ServerSyncManager.UNMANAGED_SETTINGS) == -1)
						{
							continue;
						}

						try
						{
							server.Settings.SetValue(EnvironmentContext.System, kvp.Key, kvp.Value);
						}
						catch
						{
							// ignored
						}
					}
				}

				var settings = server.Settings.List(CacheBehavior.Bypass);

				foreach (var p in settings)
				{
					if (p.ID.IndexOf(ServerSyncManager.UNMANAGED_SETTINGS) != -1)
					{
						result.Settings[p.ID] = p.Value;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Gets a configuration.
		/// </summary>
		/// <param name="context">The configuration context.</param>
		/// <returns>Returns a configuration.</returns>
		[RpcMethod]
		public ConnectorConfiguration Connector_GetConfiguration(ConnectorContext context)
		{
			var connector = Connectors.get(EnvironmentContext.System, context.ConnectorID, CacheBehavior.Default, CacheAccess.Default);

			if (connector != null)
			{
				if (!object.Equals(connector.ZoneID, this.zid))
				{
					connector = null;
				}
				else if (!object.Equals(connector.TargetID, this.sid))
				{
					connector = null;
				}
			}

			if (connector == null)
			{
				return null;
			}

			return connector.CreateRpcSettings(this.EncryptionContract);
		}

		/// <summary>
		/// Creates an access token.
		/// </summary>
		/// <param name="context">The context to receive.</param>
		/// <param name="resource">The resource ID.</param>
		/// <param name="expiresAfter">The expiration in seconds.</param>
		/// <returns>Returns the access token.</returns>
		[RpcMethod]
		public string Connector_CreateAccessToken(ConnectorContext context, Guid resource, int expiresAfter)
		{
			var zone = this.Zone;

			if (zone == null)
			{
				return null;
			}

			var license = zone.License;

			if (license == null)
			{
				return null;
			}

			return license.GetAccessToken(resource);
		}

		/// <summary>
		/// Gets the specified content.
		/// </summary>
		/// <param name="id">The content ID.</param>
		/// <returns>Returns the content.</returns>
		[RpcMethod]
		public Satellite.RPC.Content Content_Get(Guid id)
		{
			var zone = this.Zone;

			var item = zone?.Contents.Get(EnvironmentContext.System, id, CacheBehavior.Bypass);

			if (item == null)
			{
				return null;
			}

			return new Satellite.RPC.Content
			{
				ID = item.ID,
				Hash = item.Hash,
				Filename = item.Filename,
				Modified = item.Modified,
				Size = item.Size
			};
		}

		/// <summary>
		/// Synchronizes content with the specified content.
		/// </summary>
		/// <param name="current">The list of current known content.</param>
		/// <returns>Returns the set of updates.</returns>
		[RpcMethod]
		public IEnumerable<ContentSync> Content_Sync(ICollection<Guid> current)
		{
			var zone = this.Zone;
			var system = new HashSet<Guid>();

			foreach (var record in zone.Contents.List(EnvironmentContext.System, CacheBehavior.Bypass))
			{
				system.Add(record.ID);

				// Check for existing download
				if (current.Contains(record.ID))
				{
					continue;
				}

				yield return (new ContentSync
				{
					ID = record.ID,
					Operation = ContentOperation.Download,
					Hash = record.Hash,
					Filename = record.Filename,
					Modified = record.Modified,
					Size = record.Size
				});
			}

			// Check for delete
			foreach (var guid in current)
			{
				if (system.Contains(guid))
				{
					continue;
				}

				yield return (new ContentSync
				{
					ID = guid,
					Operation = ContentOperation.Delete
				});
			}
		}

		/// <summary>
		/// Pre-executes the service.
		/// </summary>
		/// <param name="method">The current method.</param>
		protected override void PreExecute(string method)
		{
			base.PreExecute(method);

			// Prepare local environment context
			var zone = Database.System.Zones.Get(EnvironmentContext.System, this.zid, CacheBehavior.Fresh, CacheAccess.ReadWrite);
			var server = Servers.GetAny(EnvironmentContext.System, this.sid, CacheBehavior.Fresh, CacheAccess.ReadWrite);
			var context = EnvironmentContextToken.Create(zone, server, null);
			
			this.Env = new EnvironmentScope(context);
		}

		/// <summary>
		/// Post-executes the service.
		/// </summary>
		/// <param name="method">The current method.</param>
		protected override void PostExecute(string method)
		{
			base.PostExecute(method);

			if (this.Env != null)
			{
				this.Env.Dispose();
				this.Env = null;
			}
		}
	}
}
