/*
 * Server wraps a stored server record as a REST entity under a zone, exposing its name, FQDN,
 * version, RPC address and last-contact time, and deriving a status from the zone's incoming RPC
 * connection. Servers is the per-zone set: one instance per zone ID, kept by an instance cache,
 * reading records through the DAL and mapping them to entities through an entity cache.
 * ApplyInformation takes server information received over RPC, creates or updates the matching
 * record, then copies the settings the server has authority over into the parent zone's settings.
 * Commit, Delete, Get and List all check authorization before returning or touching the DAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Rpc;
using Galdezo.Rest;
using Galdezo.Satellite.DAL;

namespace Galdezo.Satellite.BLL
{
	public class Server : Entity<Guid, Satellite.DAL.Server>
	{
		protected override AuthorizationType Authorization => AuthorizationType.Self;

		[RestProperty]
		public string Name
		{
			get { return data.Name; }
			internal set { data.Name = value; }
		}

		[RestProperty]
		public string FQDN
		{
			get { return data.FQDN; }
			internal set { data.FQDN = value; }
		}

		[RestProperty]
		public string Version
		{
			get { return data.Version; }
			internal set { data.Version = value; }
		}

		[RestProperty]
		public string Rpc
		{
			get { return data.Rpc; }
			internal set { data.Rpc = value; }
		}

		[RestProperty]
		public DateTime ContactedAt
		{
			get { return data.ContactedAt; }
			internal set { data.ContactedAt = value; }
		}

		/// <summary>
		/// Computed on each read: Connected only while the zone's incoming connection reports
		/// Connected; a null connection or any other state gives Registered.
		/// </summary>
		[RestProperty]
		public ServerStatus Status => Connection?.ConnectionState == RpcConnectionState.Connected ? ServerStatus.Connected : ServerStatus.Registered;

		/// <summary>
		/// Parent must resolve to a Zone, because the result of the as cast is dereferenced
		/// directly.
		/// </summary>
		internal PrimaryServerClient Connection => (Parent as Zone).RpcConnection.EnsureIncoming(this, false);

		public override Entity Parent => Zones.BySatellite(EnvironmentContext.Current, data.Parent, CacheBehavior.Default, CacheAccess.Read);

		internal Guid ZoneId => data.Parent;

		protected Server(Satellite.DAL.Server data) : base(data) { }

		/// <summary>
		/// Builds a fresh record in memory only; ApplyInformation uses it with a null name and
		/// fills the fields in its initializer.
		/// </summary>
		internal Server(Guid id, Guid parentId, string name) : base(new Satellite.DAL.Server { ID = id, Parent = parentId, Name = name }) { }

		public override void Commit(EnvironmentContext context, DataObjectState state)
		{
			// Check for authorization.
			if (!Authorized(context, state == DataObjectState.New ? Galdezo.Strings.TextServerReCreation : Galdezo.Strings.TextServerReModification))
				throw new RestAccessDeniedException();

			// Perform add or commit of database object.
			try
			{
				// A New state inserts the record; every other state is sent as a modification.
				if (state == DataObjectState.New)
					Satellite.DAL.Servers.Add(data);
				else
					Satellite.DAL.Servers.Modify(data);
			}
			catch (DalException ex)
			{
				// Only duplicate errors are turned into a REST duplicate-resource error; any other
				// DAL exception is rethrown unchanged.
				if (ex is DalDuplicateException)
					throw new RestDuplicateResourceException(ExceptionStrings.ServerNameExists);

				throw;
			}
		}

		public override void Delete(EnvironmentContext context)
		{
			// Check for authorization.
			if (!Authorized(context, Galdezo.Strings.TextServerReDeletion))
				throw new RestAccessDeniedException();

			// Remove from database.
			Satellite.DAL.Servers.Remove(data.Parent, data.ID);
		}
	}

	public class Servers : EntitySet<Guid, Server>
	{
		/// <summary>
		/// The zone ID is the cache key, and the factory builds a new set for that ID when the
		/// cache has none.
		/// </summary>
		internal static Servers ForZone(Guid parentId)
		{
			return InstanceCache<Guid, Servers>.GetInstance(parentId, guid => new Servers(guid));
		}

		private readonly Guid parentId;
		private readonly EntityCache<Guid, Satellite.DAL.Server, Server> cache = new EntityCache<Guid, Satellite.DAL.Server, Server>(86400, 8);

		public override Entity Parent => Zones.BySatellite(EnvironmentContext.Current, parentId, CacheBehavior.Default, CacheAccess.Read);

		internal Servers(Guid parentId) => this.parentId = parentId;

		/// <summary>
		/// Rejects entities that are not New, then commits as New, so the server's own creation
		/// authorization check runs.
		/// </summary>
		public override void Add(EnvironmentContext context, Server entity)
		{
			// Ensure the new server is not known to us.
			if (entity.ObjectState != DataObjectState.New)
				throw new ArgumentException(ExceptionStrings.EntityNotNew, nameof(entity));

			// Commit the change down to the server.
			entity.Commit(context, DataObjectState.New);
		}

		/// <summary>
		/// Registers the server, or updates the existing entry, and applies the settings the server has authority over.
		/// </summary>
		/// <param name="stat">Stats of the server.</param>
		internal void ApplyInformation(RPC.ServerInformation stat)
		{
			// Check if we have a server registered with the current ID.
			Server server = Get(stat.ID, CacheBehavior.Fresh, CacheAccess.ReadWrite);
			// A fresh read-write lookup that finds nothing means the server has not registered
			// with this zone yet.
			if (server == null)
			{
				server = new Server(stat.ID, parentId, null)
				{
					Rpc = stat.URL,
					FQDN = stat.FQDN,
					Name = stat.Name,
					Version = stat.Version,
					ContactedAt = DateTime.UtcNow
				};
				Add(server);
			}
			else
			{
				server.Rpc = stat.URL;
				server.FQDN = stat.FQDN;
				server.Name = stat.Name;
				server.Version = stat.Version;
				server.ContactedAt = DateTime.UtcNow;
				server.Commit();
			}

			// Update the settings the server has authority over.
			var parent = Parent as Zone;
			// Settings are optional in the information; when absent, only the server record is
			// updated.
			if (stat.Settings != null)
			{
				foreach (KeyValuePair<string, object> setting in stat.Settings)
				{
					try
					{
						// Keys are lowercased first, so a remote "Content/Interval" still matches
						// the lowercase constants.
						string key = setting.Key.ToLower();

						// Only these three keys are applied, under the system context; any other
						// key is ignored.
						if (key == Setting.CONTENTINTERVAL || key == Setting.CONTENTLINKSCHECKINTERVAL || key == Setting.CONTENTMODE)
							parent.Settings.SetValue(EnvironmentContext.System, key, setting.Value);
					}
					catch (Exception) { }
				}
			}
		}

		/// <summary>
		/// A missing record gives null rather than an error, while a found but unauthorized server
		/// throws.
		/// </summary>
		public override Server Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Return filtered value.
			var e = cache.GetOrAdd(Satellite.DAL.Servers.Get(parentId, id, behavior, access));
			if (e == null) return null;
			return e.Authorized(context, Strings.TextServerGet) ?
				e :
				throw new RestAccessDeniedException();
		}

		public override IEnumerable<Server> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Unlike Get, unauthorized servers are skipped silently instead of raising an access
			// error.
			foreach (var e in cache.GetOrAddRange(Satellite.DAL.Servers.List(parentId, behavior, access)))
				if (e.Authorized(context, Strings.TextServerList))
					yield return e;
		}
	}
}
