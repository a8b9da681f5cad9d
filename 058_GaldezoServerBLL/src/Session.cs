/*
 * Wraps a stored session record and keeps its JSON settings blob as a typed SessionData object,
 * from which the flat membership list and the access token are derived. Sessions are built by the
 * Create overloads, or loaded through the constructor, which parses the stored settings. Upgrade,
 * Downgrade and RefreshMemberships then change identity, groups and entity, and each one rebuilds
 * the membership list. InternalCommit writes SessionData back into the record's settings before
 * adding or modifying it in the data layer.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	public class Session : Entity<Guid, DAL.Session>, IEntity
	{
		/// <summary>
		/// Holds the session state kept inside the record's Settings string; the ignore conditions
		/// keep a null identity and empty collections out of the stored JSON.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class SessionData
		{
			[JsonProperty]
			public EnvironmentType environment        = default;

			[JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
			public string          identity           = default;

			[JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
			public List<string>    groups             = default;

			[JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
			public string          context            = default;

			[JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
			public Dictionary<string, int>    assurance = new Dictionary<string, int>();

			[JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
			public Dictionary<string, object> data      = new Dictionary<string, object>();

			public SessionData()
			{
			}

		}



		/// <summary>
		/// Null until Initialize runs or a Create overload assigns it, so every property that reads
		/// it depends on one of those having happened.
		/// </summary>
		private          SessionData      dataEx;
		/// <summary>
		/// Derived from dataEx by RefreshEntityMemberships and never serialized; it must be rebuilt
		/// whenever identity, groups or Parent change.
		/// </summary>
		private          List<string>     memberships = new List<string>();
		/// <summary>
		/// Built lazily by Token and set back to null when the entity or identity changes, so the
		/// next read issues claims for the new state.
		/// </summary>
		private          AccessToken      token       ;
		private readonly object           tokenLock   = new object();

		/// <summary>
		/// The type of the entity the session represents
		/// </summary>
		public EntityType Type
		{
			get { return (EntityType)data.Type; }
		}

		/// <summary>
		/// The entity the session represents
		/// </summary>
		public IEntity Entity
		{
			get
			{
				// A type code of 0 marks a session with no entity, such as one made by
				// Create(Zone, ...).
				if (data.Type == 0)
					return null;

				return Entities.GetEntity((EntityType)data.Type, data.Entity, CacheBehavior.Valid, CacheAccess.Read);
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException();

				// Only the entity id changes here, not the type code, and an ID that is not a
				// valid Guid makes Guid.Parse throw.
				data.Entity = Guid.Parse(value.ID);
			}
		}


		/// <summary>
		/// The entity the session represents
		/// </summary>
		internal Guid? EntityID
		{
			get
			{
				return data.Entity;
			}
		}

		/// <summary>
		/// The identity the session represents
		/// </summary>
		public string Identity
		{
			get { return dataEx.identity; }
		}

		/// <summary>
		/// The identity assurance levels for various purposes
		/// </summary>
		public Dictionary<string, int> IdentityAssurance
		{
			get { return dataEx.assurance; }
		}

		/// <summary>
		/// The identities the session represents (direct identity and groups)
		/// </summary>
		public IEnumerable<string> Identities
		{
			get { return memberships; }
		}

		/// <summary>
		/// The environment this session is for (i.e. Runtime/Admin) 
		/// </summary>
		public EnvironmentType Environment
		{
			get { return dataEx.environment; }
		}

		/// <summary>
		/// Creation timestamp
		/// </summary>
		public DateTime CreatedAt
		{
			get { return data.CreatedAt; }
		}

		/// <summary>
		/// Last refresh timestamp
		/// </summary>
		public DateTime RefreshedAt
		{
			get { return data.RefreshedAt; }
		}

		/// <summary>
		/// The data associated with the session
		/// </summary>
		public IDictionary<string, object> Data
		{
			get { return dataEx.data; }
		}


		/// <summary>
		/// The parent of the object.
		/// </summary>
		public override IEntity Parent
		{
			// The zone is loaded through the current context's elevated view, so the lookup does
			// not depend on the caller's own rights.
			get { return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Read); }
		}

		/// <summary>
		/// The ID of the parent of the object.
		/// </summary>
		internal Guid ParentID
		{
			get { return data.Parent; }
		}

		/// <summary>
		/// Retrieve if the current data object is writable.
		/// </summary>
		public bool IsWritable
		{
			get { return ((Galdezo.DAL.DataObject)data).ObjectState != Galdezo.DAL.DataObjectState.ReadOnly; }
		}


		/// <summary>
		/// The access token for the session
		/// </summary>
		public AccessToken Token
		{
			get
			{
				// Reads the field once without locking; the lock below re-checks it so that
				// concurrent first reads build only one token per session.
				var c = token;
				if (c != null)
					return c;

				switch (Type)
				{
				case EntityType.Workspace:
					lock (tokenLock)
					{
						return token ?? (token = new AccessTokenWorkspace(new JwtClaimsSet
						{
							{ "wspID", data.Entity },
							{ "zonID", data.Parent },
							{ "sesID", data.ID     },
							{ "env"  , dataEx.environment },
							{ "typ"  , TokenType.Workspace },
							{ "expw" , DateTime.MaxValue   },
						}));
					}

				case EntityType.Device:
					lock (tokenLock)
					{
						return token ?? (token = new AccessTokenDevice(new JwtClaimsSet
						{
							{ "devID", data.Entity },
							{ "zonID", data.Parent },
							{ "sesID", data.ID     },
							{ "env"  , dataEx.environment },
							{ "typ"  , TokenType.Device },
							{ "expw" , DateTime.MaxValue   },
						}));
					}

				// Sessions of any other entity type, including type 0, have no token.
				default:
					return null;
				}
			}
		}







		private Session(DAL.Session dataInstance)
			: base(dataInstance)
		{
			// New records have no stored settings yet; the Create overloads assign dataEx
			// themselves, so Initialize runs only for loaded records.
			if (((Galdezo.DAL.DataObject)dataInstance).ObjectState != Galdezo.DAL.DataObjectState.New)
				Initialize();
		}


		// ========== Transfer ========================================================================================

		internal bool TransferContext(IList<Context> contexts)
		{
			var builder = new global::System.Text.StringBuilder(1024);

			for (int i = 0; i < contexts.Count; i++)
			{
				var ctx = contexts[i];

				if (i > 0)
					builder.Append(',');

				builder.Append(ctx.ID);
				builder.Append(':');
				builder.Append(ctx.ObjectVersion);
			}

			var s = builder.ToString();

			if (s.Length == 0)
			{
				if (!string.IsNullOrEmpty(dataEx.context))
				{
					if (((Galdezo.DAL.DataObject)data).ObjectState != Galdezo.DAL.DataObjectState.ReadOnly)
						dataEx.context = null;

					return true;
				}
			}
			else if(!s.Equals(dataEx.context))
			{
				if (((Galdezo.DAL.DataObject)data).ObjectState != Galdezo.DAL.DataObjectState.ReadOnly)
					dataEx.context = s;

				return true;
			}

			return false;
		}


		// ----- BeginEdit/Commit/Cancel/IsModified ---------------------------------------------------------------------------

		/// <summary>
		/// Get a writable instance of the data object.
		/// </summary>
		/// <returns>Writable data object.</returns>
		internal Session InstanceInternal()
		{
			// The writable copy gets a new Session, whose constructor parses the stored Settings
			// again, so the returned instance does not carry this instance's unsaved dataEx
			// changes.
			if (ObjectState == Galdezo.DAL.DataObjectState.ReadOnly)
				return new Session(((Galdezo.DAL.DataObject)data).Instance<DAL.Session>(CacheAccess.ReadWrite));

			return this;
		}


		// ========== Private =========================================================================================

		/// <summary>
		/// Initializes the instance
		/// </summary>
		private void Initialize()
		{
			var settings = data.Settings;
			if (settings != null)
			{
				dataEx = JsonSerializer.FromString<SessionData>(data.Settings, System.ContractDerivedTypes);

				// An empty data dictionary is left out of the JSON, so it is recreated here to
				// keep Data non-null.
				if (dataEx.data == null)
					dataEx.data = new Dictionary<string, object>();
			}
			else
			{
				dataEx = new SessionData();
			}

			RefreshEntityMemberships();
		}

		/// <summary>
		/// Refresh entity and memberships
		/// </summary>
		private void RefreshEntityMemberships()
		{
			// Each name is listed bare and also prefixed with the zone id: identity "u1", groups
			// ["g"] and Parent P give ["u1", "P:u1", "g", "P:g"]. When groups is null the list is
			// empty, even when an identity is set.
			var memberships = dataEx.groups;

			if (memberships != null)
			{
				var newMemberships = new List<string>(2 + dataEx.groups.Count * 2);

				if (dataEx.identity != null)
				{
					newMemberships.Add(dataEx.identity);
					newMemberships.Add(String.Format("{0}:{1}", data.Parent, dataEx.identity));
				}

				foreach (var m in dataEx.groups)
				{
					newMemberships.Add(m);
					newMemberships.Add(String.Format("{0}:{1}", data.Parent, m));
				}

				this.memberships = newMemberships;
			}
			else
			{
				this.memberships = new List<string>();
			}
		}




		/// <summary>
		/// Create a new session without an entity.
		/// </summary>
		internal static Session Create(Zone zone, EnvironmentType environment)
		{
			var prop = new SessionData
			{
				environment = environment,
			};

			// The entity is Guid.Empty and the type code is 0, so Entity returns null and Token
			// returns null for this session.
			var s = new Session(new DAL.Session { Parent = zone.ID, Entity = Guid.Empty, Type = 0 });
			s.dataEx = prop;
			s.RefreshEntityMemberships();

			return s;
		}

		/// <summary>
		/// Create a new workspace session.
		/// </summary>
		internal static Session Create(Workspace workspace, User user, EnvironmentType environment)
		{
			var prop = new SessionData
			{
				environment = environment,
				groups      = new List<string>(),
				identity    = user.ID,
			};

			foreach (var m in user.Memberships)
				prop.groups.Add(m);

			// Every workspace session also gets the group "valid-user" after the user's own
			// memberships.
			prop.groups.Add("valid-user");

			var s = new Session(new DAL.Session { Parent = workspace.parent, Entity = workspace.ID, Type = 16 });
			s.dataEx = prop;
			s.RefreshEntityMemberships();

			return s;
		}

		/// <summary>
		/// Create a new device session.
		/// </summary>
		internal static Session Create(Device device)
		{
			var prop = new SessionData
			{
				identity    = String.Format("dev:{0}", device.ID),
				environment = EnvironmentType.Agent,
				groups      = new List<string>(),
			};
			

			var s = new Session(new DAL.Session { Parent = device.ParentID, Entity = device.ID, Type = 6, CreatedAt = DateTime.UtcNow, RefreshedAt = DateTime.UtcNow});
			s.dataEx = prop;
			// prop.groups is the same list that s.dataEx holds, so the device collection groups
			// added here are seen by RefreshEntityMemberships below.
			foreach (var g in DeviceCollections.Resolve(device.ID))
				prop.groups.Add(String.Format("dev:{0}", g));

			s.RefreshEntityMemberships();

			return s;
		}




		// ----- Update -------------------------------------------------------------------------------------------------

		public void Upgrade(Workspace workspace, User user, EnvironmentType environment)
		{
			// Throws when the workspace is in a different zone, because the record's parent zone
			// is never changed.
			if (data.Parent != workspace.parent)
				throw new Galdezo.DAL.DalUnexpectedException("Cannot transition to workspace of a different zone.");

			dataEx.identity    = user.ID;
			dataEx.environment = environment;
			dataEx.groups      = new List<string>();

			foreach (var m in user.Memberships)
				dataEx.groups.Add(m);

			dataEx.groups.Add("valid-user");

			data.Entity = workspace.ID;
			data.Type   = (byte)EntityType.Workspace;
			// Clearing the token makes the next Token read issue claims for the new workspace and
			// environment.
			token = null;

			RefreshEntityMemberships();
		}

		public void Downgrade()
		{
			data.Entity = Guid.Empty;
			data.Type   = 0;
			// With groups null, RefreshEntityMemberships leaves the session with no memberships at
			// all.
			dataEx.groups    = null;
			dataEx.identity  = null;
			token = null;

			RefreshEntityMemberships();
		}

		/// <summary>
		/// Reloads groups while skipping the cache: devices from their collections, workspace users
		/// from the zone's user list. If the user no longer exists, or the session has any other
		/// type, it returns and leaves the groups and memberships as they were.
		/// </summary>
		public void RefreshMemberships()
		{
			switch (Type)
			{
			case EntityType.Device:
				dataEx.groups = new List<string>();
				
				foreach (var m in DeviceCollections.Resolve(data.Entity, CacheBehavior.Bypass))
					dataEx.groups.Add(String.Format("dev:{0}", m));

				break;

			case EntityType.Workspace:
				var z = Find<Zone>();

				var a = z.Users.Get(dataEx.identity, behavior: CacheBehavior.Bypass);
				if (a == null)
					return;

				dataEx.groups = new List<string>();

				foreach (var m in a.Memberships)
					dataEx.groups.Add(m);

				dataEx.groups.Add("valid-user");
				break;

			default:
				return;
			}

			RefreshEntityMemberships();
		}

		/// <summary>
		/// Refresh the session's RefreshedAt value
		/// </summary>
		public void Refresh()
		{
			// Hands the id to the data layer, which updates the timestamp later; RefreshedAt on
			// this instance is not changed here.
			DAL.Sessions.DeferRefresh(ID);
		}


		/// <summary>
		/// Update the user of the session.
		/// </summary>
		/// <param name="user"></param>
		/// <exception cref="RestBadRequestException">If session is not a workspace session.</exception>
		internal void Upgrade(User user)
		{
			// Only workspace sessions accept a new user; any other type, including type 0, throws.
			// The token is kept, since its claims do not include the user.
			switch (Type)
			{

			default:
				throw new RestBadRequestException("Cannot upgrade agent session to workspace session.");

			case EntityType.Workspace:
				var memberships = new List<string>();
				foreach (var m in user.Memberships)
					memberships.Add(m);

				memberships.Add("valid-user");

				dataEx.identity  = user.ID;
				dataEx.groups    = memberships;
				RefreshEntityMemberships();
				break;
			}
		}

		internal void Upgrade(Device device)
		{
			// Only sessions that are already of device type accept this; the identity and groups
			// are rebuilt from the device's collections.
			switch (Type)
			{

			default:
				throw new RestBadRequestException("Cannot upgrade workspace session to device session.");

			case EntityType.Device:
				var memberships = new List<string>();
				foreach (var m in DeviceCollections.Resolve(device.ID))
					memberships.Add(String.Format("dev:{0}", m));

				dataEx.identity  = String.Format("dev:{0}", device.ID);
				dataEx.groups    = memberships;
				RefreshEntityMemberships();
				break;
			}
		}





		// ----- Create/Delete ------------------------------------------------------------------------------------------

		/// <summary>
		/// Internal delete to be overridden by inheriting classes.
		/// </summary>
		protected override void InternalDelete(EnvironmentContext context)
		{
			// Throws before anything is removed when the context lacks the delete permission.
			if (!Authorized(context, DAL.Permissions.Session.Delete))
				throw new RestAccessDeniedException();

			DAL.Sessions.Remove(ID);
		}


		/// <summary>
		/// Internal commit to be overridden by inheriting classes.
		/// </summary>
		protected override internal void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state)
		{
			var data = this.data;
			// Settings must be refreshed from dataEx before the write, since dataEx changes are
			// otherwise never persisted.
			var settings = JsonSerializer.ToString<SessionData>(dataEx, System.ContractDerivedTypes);

			data.Settings = settings;

			if (state == Galdezo.DAL.DataObjectState.New)
				DAL.Sessions.Add(this.data);
			else
				DAL.Sessions.Modify(this.data);
		}
	}
}
