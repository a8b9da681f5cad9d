/*
 * Wraps a stored connector record as a REST entity. It keeps the record's settings and
 * preferences, which are saved as JSON strings, in a deserialized form in memory, and it resolves
 * the backend implementation that does the actual work. Existing records parse their JSON when
 * constructed, while new records only get a default sync profile. Committing authorizes the
 * caller, checks the backend's feature flags against Method and Direction, serializes through
 * Flush and then adds or modifies the row. Settings values are encrypted on serialization and
 * decrypted on deserialization by Transform, keyed on the parent zone ID.
 */
namespace Galdezo.Server.BLL {
	using global::System;
	using global::System.Collections.Generic;
	using static Galdezo.Json.JsonSerializer;
	using Galdezo.Server.Connector;
	using Galdezo.Rest;

	public class Connector: Entity<Guid, DAL.Connector>, IEntityName {
		/// <summary>
		/// Empty by default. Subclasses override SyncProfileDefinition to supply definitions, which
		/// are passed to the sync profile in both the constructor and Initialize().
		/// </summary>
		private static readonly SyncProfileSettingDefinition[] _syncProfileDefinition = new SyncProfileSettingDefinition[0];
		/// <summary>
		/// Writes enums as numbers and passes every value through Transform, so settings serialized
		/// with this contract are encrypted and settings deserialized with it are decrypted.
		/// </summary>
		private readonly Galdezo.Json.JsonObjectContract _settingsContract;
		/// <summary>
		/// Set by GetBackend once the backend has been wrapped for a satellite or given its
		/// settings, so settings are not applied again on later calls. Initialize(Connector) copies
		/// it along with the backend.
		/// </summary>
		private bool _isInitialized;
		/// <summary>
		/// Resolved lazily from Direction and Type by GetBackend or InternalCommit. Flush needs it
		/// to be non-null.
		/// </summary>
		private Galdezo.Server.Connector.Connector _connector;
		/// <summary>
		/// In-memory form of the settings. data.Settings is only rewritten from it by Flush.
		/// </summary>
		private Dictionary<string, object> _settings;

		protected virtual SyncProfileSettingDefinition[] SyncProfileDefinition => _syncProfileDefinition;

		/// <summary>Gets or sets the connector name that needs to be unique. Mandatory</summary>
		[RestProperty(Required = true, Nullable = false, Searchable = true)]
		public string Name {
			get => data.Name;
			set => data.Name = value;
		}

		/// <summary>Gets the connector type. Mandatory, but read-only</summary>
		[RestProperty(Required = true, Nullable = false, Access = RestPropertyAccessFlags.Create | RestPropertyAccessFlags.Read)]
		public string Type {
			get => data.Type;
			set => data.Type = value;
		}

		/// <summary>Gets the External Target JSON entity reference</summary>
		[RestProperty]
		public EntityRef TargetRef => data.Target != null ? EntityRef.Get(EnvironmentContext.System, EntityType.Server, data.Target.Value) : null;

		/// <summary>Gets or sets the Target JSON entity. Optional</summary>
		[RestProperty]
		public Entity<Guid> Target {
			// Loads the target by its stored ID in the current context. Without a stored ID the
			// result is null.
			get => data.Target != null ? Entities.Get<Server>(EnvironmentContext.Current, data.Target.Value) : null;
			set {
				// Null clears the target and a Server stores its ID. Any other entity type is
				// rejected.
				switch (value) {
					case null: data.Target = null; break;
					case Server _: data.Target = value.ID; break;
					default: throw new ArgumentException(Errors.RestEntityType, nameof(value));
				}
			}
		}

		/// <summary>Gets or sets the connector enabled/disabled status</summary>
		[RestProperty]
		public bool Enabled {
			get => data.Enabled;
			set => data.Enabled = value;
		}

		/// <summary>Gets or sets the <see cref="ConnectorMethod">Connector Behavior</see>, used to define the connector as a source or target.</summary>
		/// <value>The connector method.</value>
		[RestProperty(Required = true, Access = RestPropertyAccessFlags.Create | RestPropertyAccessFlags.Read)]
		public ConnectorMethod Method {
			// Stored as a byte, so the enum casts round-trip only for values that fit in a byte.
			get => (ConnectorMethod)data.Method;
			set => data.Method = (byte)value;
		}

		/// <summary>Gets or sets the connector direction, used to define whether this connector pulls or pushes.</summary>
		/// <value>The connector direction.</value>
		[RestProperty(Required = true, Access = RestPropertyAccessFlags.Create | RestPropertyAccessFlags.Read)]
		public ConnectorDirection Direction {
			get => (ConnectorDirection)data.Direction;
			set => data.Direction = (byte)value;
		}

		/// <summary>Gets or sets the connector package type.</summary>
		/// <value>The connector package type.</value>
		[RestProperty]
		public ConnectorPackageType PackageType {
			get => (ConnectorPackageType)data.PackageType;
			set => data.PackageType = (byte)value;
		}

		/// <summary>Gets or sets the connector package prefix.</summary>
		/// <value>The connector package prefix.</value>
		[RestProperty(Searchable = true)]
		public string Prefix {
			get => data.Prefix;
			set => data.Prefix = value;
		}

		/// <summary>Gets the timestamp, when the connector was last run</summary>
		[RestProperty]
		public DateTime? LastRun => data.LastRun;

		/// <summary>Gets or sets the connector description text. Optional</summary>
		[RestProperty(Searchable = true)]
		public string Description {
			get => data.Description;
			set => data.Description = value;
		}

		/// <summary>Gets or sets the connector settings JSON object. May be an empty JSON object</summary>
		[RestProperty(Required = true, Nullable = false)]
		public Dictionary<string, object> Settings {
			get => _settings;
			set => _settings = value;
		}

		/// <summary>Gets the connector synchronization profile settings</summary>
		[RestProperty]
		public ConnectorSyncProfileSettings SyncProfile => preferences.syncProfile;

		/// <summary>
		/// The zone is looked up by data.Parent with an elevated copy of the current context. The
		/// same ID serves as the encryption key in Transform.
		/// </summary>
		public override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent, Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.ReadWrite);
		internal Guid ZoneID { get => data.Parent; set => data.Parent = value; }
		internal Guid? TargetID => data.Target;

		/// <summary>
		/// A fresh DAL record is in the New state, so the constructor takes the default-profile
		/// path and does not read stored JSON.
		/// </summary>
		protected Connector(): this(new DAL.Connector()) {
		}

		/// <summary>
		/// OptOut serializes every public field unless excluded. This object is what
		/// data.Preferences holds.
		/// </summary>
		[Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
		protected class ConnectorPreferences {
			public ConnectorSyncProfileSettings syncProfile = new ConnectorSyncProfileSettings();
			public ConnectorCatalogPublishing catalogPublishing = new ConnectorCatalogPublishing();
		}

		protected ConnectorPreferences preferences = new ConnectorPreferences { };

		protected Connector(DAL.Connector data): base(data) {
			// Built on System.Contract with Transform hooked in. Flush, GetBackend and
			// CreateRpcSettings all use it for settings.
			_settingsContract = new Galdezo.Json.JsonObjectContract(System.Contract) {
				EnumFormat = Json.EnumFormat.Numeric,
				Transform = Transform
			};

			// Only records that already exist parse stored JSON. For new records _settings stays
			// null until a caller assigns Settings.
			if(data.ObjectState != Galdezo.DAL.DataObjectState.New) {
				Initialize();
				return;
			}

			//Make sure we have a default sync profile
			if(preferences?.syncProfile == null)
				preferences = new ConnectorPreferences { };
			// Seeds the profile with this type's definitions and links it back to this connector.
			preferences.syncProfile.Initialize(SyncProfileDefinition);
			preferences.syncProfile.SetParent(this);
		}

		/// <summary>
		/// Reuses another instance's backend and initialization flag, so this instance neither
		/// reconnects nor reapplies settings.
		/// </summary>
		internal void Initialize(Connector connector) {
			_connector = connector._connector;
			_isInitialized = connector._isInitialized;
		}

		/// <summary>
		/// First converts the dictionary into the backend's typed config through _settingsContract,
		/// which decrypts the values. ToObject with the caller's contract then turns it back into a
		/// plain object. If that result is not a dictionary, the as-cast leaves Settings null.
		/// </summary>
		internal Galdezo.Satellite.RPC.ConnectorConfiguration CreateRpcSettings(Json.JsonObjectContract contract) {
			Galdezo.Server.Connector.Connector cn = GetBackend();

			var dbSettings = FromJSON(cn.ConfigType, Settings, _settingsContract);
			dbSettings = ToObject(cn.ConfigType, dbSettings, contract);

			return new Galdezo.Satellite.RPC.ConnectorConfiguration {
				Name = Name,
				Type = Type,
				Direction = (Int32)Direction,
				Version = ObjectVersion,

				Settings = dbSettings as Dictionary<string, object>
			};
		}

		internal Galdezo.Server.Connector.Connector GetBackend() {
			// Connecting and resolving the target run under the System environment context.
			using(new EnvironmentScope(EnvironmentContext.System)) {
				var c = _connector;
				if(c == null) _connector = Connectors.Connect(Direction, Type);

				// For a satellite target, the pull or push backend is wrapped in a remote proxy
				// over that satellite's server channel, and settings are not applied locally.
				// Otherwise the local backend receives the decrypted typed settings once.
				if(Target is ServerSatellite sat) {
					_isInitialized = true;

					if(_connector is Galdezo.Server.Connector.ConnectorPull pull)
						_connector = new ConnectorPullRemote(Rpc.ServerChannel.Get(sat), pull);
					else if(_connector is Galdezo.Server.Connector.ConnectorPush push)
						_connector = new ConnectorPushRemote(Rpc.ServerChannel.Get(sat), push);
				} else if(!_isInitialized) {
					_isInitialized = true;
					_connector.Initialize(FromJSON(_connector.ConfigType, Settings, _settingsContract));
				}
			}

			return _connector;
		}

		/// <summary>
		/// Uses the resource's display name when it is not blank. Otherwise it falls back to name
		/// only when a Prefix is set, and returns null when none is. For example, a blank display
		/// name with Prefix "HR_" and name "Payroll" gives "Payroll", and with no Prefix it gives
		/// null. Results are cut to 50 characters.
		/// </summary>
		protected string GetPackageDisplayName(Galdezo.Server.Connector.Package resource, string name) {
			var displayName = string.IsNullOrWhiteSpace(resource.DisplayName) ? null : resource.DisplayName;
			if(!string.IsNullOrWhiteSpace(Prefix) && displayName == null)
				displayName = name;
			if(displayName != null && displayName.Length > 50)
				displayName = displayName.Substring(0, 50);
			return displayName;
		}

		/// <summary>
		/// With Prefix "HR_" and name "Payroll" this gives "HR_Payroll". Results are cut to 100
		/// characters. With a blank Prefix, name must not be null, or reading Length throws.
		/// </summary>
		internal string GetResourceUniqueName(string name) {
			var resourceUniqueName = name;
			if(!string.IsNullOrWhiteSpace(Prefix))
				resourceUniqueName = Prefix + resourceUniqueName;
			if(resourceUniqueName.Length > 100)
				resourceUniqueName = resourceUniqueName.Substring(0, 100);
			return resourceUniqueName;
		}

		/// <summary>
		/// Maps one-to-one, and any unlisted value falls back to Production.
		/// </summary>
		internal static PackageEntitlementStage GetEntitlementStage(PackageStageType type) { 
			switch(type) {
				case PackageStageType.Development: return PackageEntitlementStage.Development;
				case PackageStageType.Test: return PackageEntitlementStage.Test;
				case PackageStageType.Acceptance: return PackageEntitlementStage.Acceptance;
				case PackageStageType.Production:
				default: return PackageEntitlementStage.Production;
			}
		}

		/// <summary>
		/// Inverse of GetEntitlementStage, with the same Production fallback.
		/// </summary>
		internal static PackageStageType GetEntitlementStageStageType(PackageEntitlementStage type) {
			switch(type) {
				case PackageEntitlementStage.Development: return PackageStageType.Development;
				case PackageEntitlementStage.Test: return PackageStageType.Test;
				case PackageEntitlementStage.Acceptance: return PackageStageType.Acceptance;
				case PackageEntitlementStage.Production:
				default: return PackageStageType.Production;
			}
		}

		/// <summary>
		/// Empty stored strings yield an empty dictionary and default preferences. Settings are
		/// parsed without _settingsContract, so their values stay in the stored encrypted form.
		/// Sub-objects missing from older or partial JSON are recreated, and the sync profile is
		/// re-seeded and re-parented on every load.
		/// </summary>
		protected virtual void Initialize() {
			if(string.IsNullOrEmpty(data.Settings))
				Settings = new Dictionary<string, object> { };
			else
				Settings = FromString(data.Settings) as Dictionary<string, object>;

			if(string.IsNullOrEmpty(data.Preferences))
				preferences = new ConnectorPreferences { };
			else
				preferences = FromString<ConnectorPreferences>(data.Preferences, System.Contract);

			if(preferences.syncProfile == null) preferences.syncProfile = new ConnectorSyncProfileSettings();
			preferences.syncProfile.Initialize(SyncProfileDefinition);
			preferences.syncProfile.SetParent(this);
			if(preferences.catalogPublishing == null) preferences.catalogPublishing = new ConnectorCatalogPublishing();
		}

		/// <summary>
		/// Uses the context's zone, or this connector's parent zone when the context has none. When
		/// the zone has no ready "default" template for type, no mail is sent. Package and Resource
		/// are flattened into nested dictionaries, or null when absent. The Resource dictionary
		/// starts as a copy of resource.Properties. A property named like one of the fixed keys
		/// makes the initializer's Add throw.
		/// </summary>
		public void SendMail(ConnectorPackageContext context, string type, string to) {

			var resource = context.Connector;

			var package = context.Package;
			var zone = context.Zone ?? Parent as Zone;

			var template = zone.MailTemplates.GetReadyTemplate(EnvironmentContext.System, type, "default", Galdezo.Cache.CacheBehavior.Valid);
			if(template == null)
				return;

			var ps = new Dictionary<string, object> {
				[nameof(ConnectorPackageContext.Server)] = context.Server,
				[nameof(ConnectorPackageContext.Entitlement)] = context.Entitlement,
				[nameof(ConnectorPackageContext.Satellite)] = context.Satellite,
				[nameof(ConnectorPackageContext.Resolved)] = context.Resolved,
				[nameof(Package)] = package == null ? null : new Dictionary<string, object> {
					[nameof(package.ID)] = package.ID,
					[nameof(package.Name)] = package.Name,
					[nameof(package.DisplayName)] = package.DisplayName,
					[nameof(package.Description)] = package.Description,
					[nameof(package.Offline)] = package.Offline,
					[nameof(package.Web)] = package.Web,
					[nameof(package.Enabled)] = package.Enabled,
					[nameof(package.Type)] = package.Type,
					[nameof(package.CreatedAt)] = package.CreatedAt,
					[nameof(package.Priority)] = package.Priority
				},
				[nameof(Resource)] = resource == null ? null : new Dictionary<string, object>(resource.Properties) {
					{ nameof(resource.ID), resource.ID },
					{ nameof(resource.Name), resource.Name },
					{ nameof(resource.Type), resource.Type },
					{ nameof(resource.State), resource.State },
					{ nameof(resource.Version), new Dictionary<string, object> {
						[nameof(resource.Version.ID)] = resource.Version.ID,
						[nameof(resource.Version.Name)] = resource.Version.Name,
						[nameof(resource.Version.Created)] = resource.Version.Created
					} }
				}
			};

			zone.MailServers.Send(template, ps, to);
		}

		[RestOperation(Type = RestOperationKind.Action)]
		public Task Synchronize(RestRequestContext request, ConnectorScheduleType type = ConnectorScheduleType.CheckForUpdates) {
			// If the session is not an EnvironmentContext, ctx is null. The task checks for
			// updates unless another schedule type is passed.
			var ctx = request.Session as EnvironmentContext;
			return TaskHandlers.SyncConnector.Create(ctx, this, type);
		}

		/// <summary>
		/// Requires "delete" rights. A DAL error saying the row is still referenced becomes a REST
		/// error that names this connector, and other DAL errors are rethrown unchanged.
		/// </summary>
		protected sealed override void InternalDelete(EnvironmentContext context) {
			if(!Authorized(context, "delete"))
				throw new Galdezo.Rest.RestAccessDeniedException();

			try {
				DAL.Connectors.Remove(data.ID);
			} catch(Galdezo.DAL.DalException x) {
				if(x is Galdezo.DAL.DalReferencedException)
					throw new Galdezo.Rest.RestResourceReferencedException(Name);
				throw;
			}
		}

		/// <summary>
		/// Settings go through the backend's typed config and then _settingsContract, so Transform
		/// encrypts each value on the way out. _connector must already be resolved.
		/// </summary>
		protected virtual void Flush() {
			data.Settings = Json.JsonSerializer.ToString(FromJSON(_connector.ConfigType, Settings), _settingsContract);
			data.Preferences = Json.JsonSerializer.ToString(preferences, System.Contract);
		}

		/// <summary>
		/// The steps run in order: authorize ("create" for New, "modify" otherwise), resolve the
		/// backend, check its features, flush, then persist. After an add, Initialize re-reads the
		/// JSON just written, so Settings holds the stored encrypted form.
		/// </summary>
		protected internal sealed override void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state) {
			if(!Authorized(context, state == Galdezo.DAL.DataObjectState.New ? "create" : "modify"))
				throw new Galdezo.Rest.RestAccessDeniedException();

			if(_connector == null)
				_connector = Connectors.Connect(Direction, Type);

			// Synchronize mode needs NotifySync. Pull needs IsPull, and Push needs IsPush.
			if(Method == ConnectorMethod.Synchronize && !_connector.Features.HasFlag(FeatureFlags.NotifySync))
				throw new Galdezo.Rest.RestBadRequestException(Errors.RestConnectorSyncNoSupport);

			if(Direction == ConnectorDirection.Pull && !_connector.Features.HasFlag(FeatureFlags.IsPull))
				throw new Galdezo.Rest.RestBadRequestException(Errors.RestConnectorPullNoSupport);

			if(Direction == ConnectorDirection.Push && !_connector.Features.HasFlag(FeatureFlags.IsPush))
				throw new Galdezo.Rest.RestBadRequestException(Errors.RestConnectorPullNoSupport);

			Flush();
			try {
				if(state == Galdezo.DAL.DataObjectState.New) {
					DAL.Connectors.Add(data);
					Initialize();
				} else {
					DAL.Connectors.Modify(data);
				}
			} catch(Galdezo.DAL.DalException x) {
				// A duplicate-key DAL error becomes a REST duplicate-resource error, and other DAL
				// errors are rethrown.
				if(x is Galdezo.DAL.DalDuplicateException)
					throw new Galdezo.Rest.RestDuplicateResourceException(Errors.RestConnectorDuplicate);
				throw;
			}
		}

		/// <summary>
		/// On serialize, values already recognized as encrypted are returned unchanged, so flushing
		/// twice does not encrypt twice. Otherwise the value's string form is encrypted with the
		/// parent zone ID. On deserialize every value is decrypted. A null value throws at
		/// ToString.
		/// </summary>
		private object Transform(Json.JsonDirection direction, Type type, ref string name, object value) {
			string settingValue = value.ToString();
			if(direction == Json.JsonDirection.Serialize)
				return Encryption.IsEncrypted(settingValue) ? value : Encryption.Encrypt(data.Parent, settingValue, null, true);
			else
				return Encryption.Decrypt(data.Parent, value.ToString(), null);
		}
	}
}
