/*
 * Keeps one connector collection per zone, obtained through Instance, which hands the private
 * constructor to a Singleton keyed by zone id. Connector records from the data layer pass through
 * one static cache that turns each record into a pull or push connector according to its
 * direction. The static constructor indexes plugin classes derived from the pull and push base
 * types by the lowercased last segment of their namespace, and Connect builds a connector from
 * that index by name. Get keeps only connectors of this set's zone, List asks the data layer for
 * this zone's records, and both require read permission.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;

using Galdezo.Server.DAL;
using Galdezo.Server.Connector;
using DB = Galdezo.DAL;

namespace Galdezo.Server.BLL
{
	public class Connectors : EntitySet<Guid, Connector>
	{
		#region Fields

		private readonly Guid zoneId;
		/// <summary>
		/// Static, so one cache serves the Connectors sets of every zone; it builds its entries
		/// with dataSetCreate.
		/// </summary>
		private static readonly EntityCache<Guid, DAL.Connector, Connector> dataSetCache;

		#region Type Maps

		/// <summary>
		/// Keys are lowercased last namespace segments, e.g. a class in namespace A.B.Http is
		/// stored under "http"; two plugins ending in the same segment make Dictionary.Add throw
		/// during static initialization.
		/// </summary>
		private static readonly Dictionary<string, Type> pullMap;
		private static readonly Dictionary<string, Type> pushMap;

		#endregion // Type Maps

		#endregion // Fields

		internal static Connectors Instance(Guid zoneId)
		{
			return Singleton<Guid, Connectors>.Instance(zoneId, id => new Connectors(id));
		}

		#region Property Overrides

		protected override IEntity Parent
		{
			get
			{
				// Uses the elevated form of the current context, or null when no context is
				// current, so the zone lookup does not depend on the caller's own rights.
				return Entities.Get<Zone>( (EnvironmentContext)EnvironmentContext.Current?.Elevated, zoneId, CacheBehavior.Default, CacheAccess.Read );
			}
		}

		#endregion // Property Overrides

		private static Connector dataSetCreate(DAL.Connector connector)
		{
			// Any direction value other than Pull, including unknown ones, yields a push
			// connector.
			return (ConnectorDirection)connector.Direction == ConnectorDirection.Pull ? (Connector)new ConnectorPull(connector) : (Connector)new ConnectorPush(connector);
		}

		private Connectors(Guid zoneId)
		{
			this.zoneId = zoneId;
		}

		static Connectors()
		{
			dataSetCache = new EntityCache<Guid, DAL.Connector, Connector>(240 * 60, 256, dataSetCreate);

			#region Initialize Type Maps

			pullMap = new Dictionary<string, Type>(16);
			pushMap = new Dictionary<string, Type>(16);

			// Fill pull connector map.
			foreach(Type type in PluginSystem.GetClasses(typeof(Galdezo.Server.Connector.ConnectorPull), true))
			{
				// With no dot in the namespace, LastIndexOf returns -1, so the start index is 0
				// and the whole namespace becomes the key.
				pullMap.Add(type.Namespace.Substring(type.Namespace.LastIndexOf('.') + 1).ToLower(), type);
			}

			// Fill push connector type map.
			foreach(Type type in PluginSystem.GetClasses(typeof(Galdezo.Server.Connector.ConnectorPush), true))
			{
				pushMap.Add(type.Namespace.Substring(type.Namespace.LastIndexOf('.') + 1).ToLower(), type);
			}

			#endregion
		}

		internal static Galdezo.Server.Connector.Connector Connect(ConnectorDirection direction, string connector)
		{
			Type type = null;

			// Get the requested connector type.
			switch(direction)
			{
			case ConnectorDirection.Pull:
				// Lookup is case-sensitive against lowercase keys, so the name must be given in
				// lowercase; a miss leaves type null.
				pullMap.TryGetValue(connector, out type);
				break;

			case ConnectorDirection.Push:
				pushMap.TryGetValue(connector, out type);
				break;
			}

			if(type != null)
			{
				// Only a public parameterless instance constructor qualifies; without one
				// constructor is null and the call ends in the bad request below.
				ConstructorInfo constructor = type.GetConstructor(BindingFlags.Public | BindingFlags.CreateInstance | BindingFlags.Instance, null, Type.EmptyTypes, null);

				try
				{
					// Retrieve instance creation constructor.
					if(constructor != null)
					{
						// Create instance.
						return (Galdezo.Server.Connector.Connector)constructor.Invoke(null);
					}
				}
				catch(TargetInvocationException e)
				{
					if(e.InnerException != null)
					{
						// Rethrows the constructor's own exception with its original stack trace
						// instead of the reflection wrapper.
						global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
					}
					else
					{
						throw;
					}
				}
			}
			
			// Reached for an unknown name, a direction other than Pull or Push, or a type without
			// a usable constructor; the code is formatted as hexadecimal.
			throw new RestBadRequestException("{0:X}: {1}", 0x1002 | 0xEAEA0000, connector);
		}

		public override void Add(EnvironmentContext context, Connector entity)
		{
			// Check connector set id.
			Guid guid = entity.ZoneID;
			// A connector that already names any zone, even this one, is rejected; an empty ZoneID
			// is set to this set's zone before the commit.
			if(guid != Guid.Empty)
			{
				if(!guid.Equals(Guid.Empty))
				{
					throw new ArgumentException("0x6B1B");
				}
			}
			else
			{
				entity.ZoneID = zoneId;
			}
			
			// Commit changes.
			entity.Commit(context);
		}

		internal static Connector get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			// Unlike Get, this neither checks the zone nor refreshes read-only instances; it
			// returns null when no record is found.
			Connector connector = dataSetCache.Get(DAL.Connectors.Get(id, behavior, access));

			if(connector == null)
			{
				return null;
			}

			if(!connector.Authorized(context, Permissions.Read))
			{
				throw new RestAccessDeniedException();
			}

			return connector;
		}

		public override Connector Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			Connector connector = dataSetCache.Get(DAL.Connectors.Get(id, behavior, access));
			
			// Check if a connector has been found.
			if(connector == null || !connector.ZoneID.Equals(zoneId))
			{
				return null;
			}

			// This connector instance seems out of date?
			if(connector.ObjectState == DB.DataObjectState.ReadOnly)
			{
				// Request a refreshed copy of this connector configuration.
				Connector refreshed = dataSetCache.Get(id);

				// Check if the refreshed copy is available.
				if(refreshed != null && refreshed.ObjectVersion == connector.ObjectVersion)
				{
					// Refresh this connector instance.
					connector.Initialize(refreshed);
				}
			}

			// Permission is checked last, so access denied is raised only for an existing
			// connector of this zone.
			if(!connector.Authorized(context, Permissions.Read))
			{
				throw new RestAccessDeniedException();
			}

			return connector;
		}

		public override IEnumerable<Connector> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Lazy: nothing is fetched until the caller enumerates, and connectors the caller may
			// not read are dropped rather than raising an error.
			foreach(Connector connector in Authorized(context, Permissions.Read, dataSetCache.List(DAL.Connectors.List(zoneId, behavior, access))))
			{
				yield return connector;
			}
		}
	}
}
