/*
 * Holds the connectors owned by one account, and ForOwner returns one cached Connectors instance
 * per account id. The static constructor indexes plug-in classes derived from the server's pull
 * and push connector bases by their lower-cased last namespace segment. CreateConnector uses that
 * index to build a provider from a type name. Get and List load records from the data layer, turn
 * them into ConnectorPull or ConnectorPush wrappers through the entity cache, and check them
 * against the Get scope. SaveConfiguration writes or removes the stored record directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Reflection;

using Galdezo.Cache;

using Galdezo.Rest;

using Galdezo.Satellite.RPC;

using Galdezo.Json;
using Galdezo.Server.Connector;

namespace Galdezo.Satellite.BLL
{
	public class Connectors : EntitySet<Guid, Connector>
	{
		// The action names of the access checks on connectors.
		internal static class Permission
		{
			internal const string Add = "DAL.CONNECTOR.ADD";
			internal const string Modify = "DAL.CONNECTOR.MODIFY";
			internal const string Remove = "DAL.CONNECTOR.DELETE";
		}

		/// <summary>
		/// The owning account scopes every data-layer read, write and removal and also resolves the
		/// parent zone.
		/// </summary>
		private readonly Guid _account;


		private static readonly Dictionary<String, Type> _pulls = new Dictionary<string, Type>(16);
		private static readonly Dictionary<String, Type> _pushes = new Dictionary<string, Type>(16);

		private readonly EntityCache<Guid, DAL.Connector, Connector> _instances;

		public override Entity Parent => Zones.Instance(EnvironmentContext.Current, _account, CacheBehavior.Default, CacheAccess.Read);

		internal static Connectors ForOwner(Guid account) => InstanceCache<Guid, Connectors>.GetInstance(account, (id) => { return new Connectors(id); });

		internal Connectors(Guid account)
		{
			_account = account;
			_instances = new EntityCache<Guid, DAL.Connector, Connector>(86400
																, 8
																, GaldezoConvertNew);
		}

		static Connectors()
		{
			// Key example: a class in namespace A.B.Files is stored under "files". Dictionary.Add
			// throws on a duplicate key, so two plug-ins that share a last segment stop the type
			// initializer.
			foreach (var t in PluginSystem.GetClasses(typeof(global::Galdezo.Server.Connector.ConnectorPull), true))
			{
				_pulls.Add(t.Namespace.Substring(t.Namespace.LastIndexOf('.') + 1).ToLower(), t);
			}

			foreach (var t in PluginSystem.GetClasses(typeof(global::Galdezo.Server.Connector.ConnectorPush), true))
			{
				_pushes.Add(t.Namespace.Substring(t.Namespace.LastIndexOf('.') + 1).ToLower(), t);
			}
		}

		internal static global::Galdezo.Server.Connector.Connector CreateConnector(ConnectorDirection direction, String type)
		{
			Type connectorClass = null;
			switch (direction)
			{
				case ConnectorDirection.Pull:
					_pulls.TryGetValue(type, out connectorClass);
					break;
				case ConnectorDirection.Push:
					_pushes.TryGetValue(type, out connectorClass);
					break;
			}
			if (connectorClass != null)
			{
				// Only a public parameterless instance constructor is used, and a class without
				// one falls through to the bad-request exception below.
				ConstructorInfo cInfo = connectorClass.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance, null, new System.Type[0], null); 
				try
				{
					if (cInfo != null)
						return (global::Galdezo.Server.Connector.Connector) cInfo.Invoke(null);
				}
				catch (TargetInvocationException e)
				{
					// Rethrowing the inner exception through ExceptionDispatchInfo surfaces the
					// constructor's own error with its original stack trace instead of the
					// reflection wrapper.
					if (e.InnerException != null)
					{
						ExceptionDispatchInfo.Capture(e.InnerException).Throw();
					}
					else
					{
						throw;
					}
				}
			}
			// This is reached for an unknown type, an unmatched direction, or a class without a
			// usable constructor.
			throw new RestBadRequestException ($"Galdezo: A ConnectorPull type \"{type}\" does not exist", new Object[] {type});
		}

		private static Connector GaldezoConvertNew(DAL.Connector data)
		{
			// Any direction value other than Pull, not only Push, produces a push wrapper.
			if (data.Direction == (Byte)ConnectorDirection.Pull)
				return new ConnectorPull(data);
			return new ConnectorPush(data);
		}

		public override void Add(EnvironmentContext context, Connector entity)
		{
			// Only new entities may be added, and the entity commits itself with the New state.
			if (entity.ObjectState != Galdezo.DAL.DataObjectState.New) throw new ArgumentException("Invalid state", "entity");
			entity.Commit(context, Galdezo.DAL.DataObjectState.New);
		}

		public override Connector Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			var connector = _instances.GetOrAdd(DAL.Connectors.Get(_account, id, behavior, access));
			if (connector == null)
				return null;
			// A missing record returns null while an existing but unauthorized one throws, so
			// callers can tell the two apart.
			if (!connector.Authorized(context, Common.Authentication.Consts.Scopes.Get))
				throw new RestAccessDeniedException();
			return connector;
		}

		public override IEnumerable<Connector> List (EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Unlike Get, List skips unauthorized connectors silently instead of throwing.
			foreach(var connector in _instances.GetOrAddRange(DAL.Connectors.List(_account, behavior, access)))
			{
				if (!connector.Authorized(context, Common.Authentication.Consts.Scopes.Get))
					continue;
				yield return connector;
			}
		}

		internal void SaveConfiguration(Guid id, ConnectorConfiguration configuration)
		{
			// A null configuration deletes the stored record for this id.
			if (configuration == null)
			{
				DAL.Connectors.Remove(_account, id);
				return;
			}

			DAL.Connectors.Set(new DAL.Connector(id)
			{
				Parent = _account,
				Name = configuration.Name,
				Type = configuration.Type,
				Direction = (byte)configuration.Direction,
				Version = configuration.Version,
				Settings = JsonSerializer.ToString(configuration.Settings, Database.Contract)
			});
		}
	}
}
