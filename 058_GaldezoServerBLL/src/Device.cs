/*
 * Exposes a stored device record as a REST entity, with read-only properties, permission-checked
 * operations to wake a device or get its remote-control details, and the create, update and delete
 * hooks that write to the device table. The constructor builds the agent, platform, network and
 * hardware sub-objects from the record only when it is not new; InternalCommit builds them right
 * after a new record is added. Refresh writes fresh discovery data to a read-write cached copy and
 * returns a new wrapper around it. Settings lookups pass a list of scope IDs starting with the
 * device and ending with the system database.
 */
namespace Galdezo.Server.BLL {
	using global::System;
	using global::System.Collections.Generic;
	using Galdezo;
	using Galdezo.Cache;
	using Galdezo.DAL;
	using Galdezo.Rest;
	using Galdezo.Rest.Annotations;
	using Galdezo.Server.DAL;
	using Galdezo.Server.BLL.TaskHandlers;
	using DB = Galdezo.Server.DAL;
	
	public class Device : Entity<Guid, DB.Device>, IEntity, IEntityName {
		/// <summary>
		/// These backing fields are assigned only by Initialize, through the private setters, so
		/// they stay null until Initialize has run.
		/// </summary>
		private DeviceAgent _agent;
		private DevicePlatform _platform;
		private DeviceNetwork _network;
		private DeviceHardware _hardware;
		
		[RestProperty(Searchable=true)]
		public string Name { get { return this.data.Name; } }
		
		[RestProperty]
		public DeviceSessions Sessions { get { return DeviceSessions.Get(this.data.ID); } }
		
		[RestProperty(Searchable=true)]
		public DeviceAgent Agent { get { return this._agent; } private set { this._agent = value; } }
		[RestProperty(Searchable=true)]
		public DevicePlatform Platform { get { return this._platform; } private set { this._platform = value; } }
		[RestProperty(Searchable=true)]
		public DeviceNetwork Network { get { return this._network; } private set { this._network = value; } }
		[RestProperty(Searchable=true)]
		public DeviceHardware Hardware { get { return this._hardware; } private set { this._hardware = value; } }
		
		[RestProperty]
		public Events Events { get { return Events.Filter(this.data.Parent, this.data.ID, null, null); } }
		[RestProperty]
		public DeviceMemberships Memberships { get { return DeviceMemberships.Get(this.data.ID); } }
		
		[RestProperty]
		public Identity LastIdentity { get { return (this.data.LastIdentity != null) ? this.Find<Zone>().Identities.Get(this.data.LastIdentity) : null; } }
		[RestProperty(Searchable=true)]
		public IdentityRef LastIdentityRef { get { return (this.data.LastIdentity != null) ? IdentityRef.Get(EnvironmentContext.System, this.data.LastIdentity) : null; } }

        [RestProperty]
		public Settings Settings { get { return Settings.Instance(new Guid[] { this.data.ID, this.data.Parent, Database.System.ID }, SettingPlacement.Device); } }
		/// <summary>
		/// Builds a scope list of length contexts.Count + 3, with each current context inserted
		/// between the device and its parent. For example, two contexts give five IDs: device,
		/// context 1, context 2, parent, system.
		/// </summary>
		internal Settings eqz { get {
			ICollection<Context> contexts = EnvironmentContext.Current.Contexts;
			int i = 0;
			Guid[] ids = new Guid[contexts.Count + 3];
			ids[i++] = this.data.ID;
			foreach (var context in contexts) { ids[i++] = context.ID; }
			ids[i++] = this.data.Parent;
			ids[i++] = Database.System.ID;
			
			return Settings.Instance(ids, SettingPlacement.Device);
		} }
		
		/// <summary>
		/// The parent zone is looked up with the current context's elevated form, or with null when
		/// there is no current context.
		/// </summary>
		public override IEntity Parent { get { return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, this.data.Parent); } }
		internal Guid ParentID { get { return this.data.Parent; } }
		
		internal Device(DB.Device data) : base(data) {
			// New records are initialized in InternalCommit after they are added, so the
			// sub-objects are not built twice.
			if (data.ObjectState != DataObjectState.New) { this.Initialize(); }
		}
		
		protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request) {
			EnvironmentContext context;
			// Permission flags are added only at full metadata level, using the same permission
			// names that Wake and RemoteControl check. The base annotations always follow.
			if (request.Metadata == ODataMetadataLevel.Full) {
				context = request.Session as EnvironmentContext;
				yield return new RestBooleanAnnotation("Wake", this.Authorized(context, "Device.Wake"));
				
				yield return new RestBooleanAnnotation("RemoteControl", this.Authorized(context, "Device.RemoteControl"));
			}
			
			foreach (var annotation in base.GetAnnotations(request)) { yield return annotation; }
		}
		
		[RestOperation(Type = RestOperationKind.Function)]
		public Task Wake(RestRequestContext request) {
			var context = request.Session as EnvironmentContext;
			if (!this.Authorized(context, "Device.Wake")) { throw new RestAccessDeniedException(); }
			
			return DeviceWOL.Create(context, this);
		}
		
		protected void Initialize() {
			
			// Agent is null without an agent version, Platform without a platform name, and
			// Hardware when both model and manufacturer are missing. Network is always created.
			this.Agent = (this.data.AgentVersion != null) ? new DeviceAgent(this.data) : null;
			this.Platform = (this.data.PlatformName != null) ? new DevicePlatform(this.data) : null;
			this.Network = new DeviceNetwork(this.data);
			this.Hardware = (this.data.Model != null || this.data.Manufacturer != null) ? new DeviceHardware(this.data) : null;
		}
		
		[RestOperation(Type = RestOperationKind.Action)]
		public RemoteControlInfo RemoteControl(RestRequestContext request) {
			var context = request.Session as EnvironmentContext;
			if (!this.Authorized(context, "Device.RemoteControl")) { throw new RestAccessDeniedException(); }
			
			var info = new RemoteControlInfo();
			// The reply holds this single device, with its address given as a one-element array
			// holding the IP's string form.
			info.Devices.Add(new DeviceRemoteControl{ ID = this.ID, Name = this.Name, FQDN = this.Network.FQDN, IP = new[]{ this.Network.IP.ToString() }});
			return info;
		}
		
		internal Device Refresh(string name, DeviceNetwork network, DevicePlatform platform, DeviceAgent agent, DeviceHardware hardware, string identityID) {
			// The changes go to a read-write cached instance of the record, which is then
			// persisted and wrapped in a new Device. This object is left unchanged.
			var data = this.data.Instance<DB.Device>(CacheAccess.ReadWrite);
			
			data.FQDN          = network?.FQDN;
			data.IP            = network?.IP?.ToString();
			data.Subnet        = network?.Subnet?.ToString();
			data.MAC           = network?.MAC;
			
			data.AgentVersion  = agent?.Version?.ToString();
			
			data.Platform      = (byte)(platform?.ID).Value;
			data.PlatformType  = (byte)(platform?.Type).Value;
			data.PlatformName  = platform?.Name;
			data.PlatformVersion = platform?.Version?.ToString();
			data.PlatformArch  = (byte)(platform?.Architecture).Value;
			data.PlatformLanguage = platform?.Language;
			
			data.Model         = hardware?.Model;
			data.Manufacturer  = hardware?.Manufacturer;
			
			data.LastIdentity  = identityID;
			
			// Moves the stored last contact back by one millisecond, or sets it to
			// DateTime.MinValue when none was recorded.
			data.LastContact   = data.LastContact?.AddMilliseconds(-1) ?? DateTime.MinValue;
			
			DB.Devices.Modify(data);
			
			return new Device(data);
		}
		
		protected override void InternalDelete(EnvironmentContext context) {
			if (!this.Authorized(context, "Device.Remove")) { throw new RestAccessDeniedException(); }
			
			try { DB.Devices.Remove(this.data.ID); }
			catch (DalException e) {
				// A record that is still referenced is reported by device name. Any other DAL
				// error is rethrown unchanged.
				if (e is DalReferencedException) { throw new RestResourceReferencedException(this.Name); }
				
				throw;
			}
		}
		
		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state) {
			// The permission checked depends on the state: a new record needs Device.Create, and
			// any other state needs Device.Update.
			if (!this.Authorized(context, (state == DataObjectState.New) ? "Device.Create" : "Device.Update")) { throw new RestAccessDeniedException(); }
			
			try {
				switch (state) {
					case DataObjectState.New: DB.Devices.Add(this.data); this.Initialize(); break;
					default: DB.Devices.Modify(this.data); break;
				}
			}
			catch (DalException e) {
				// A duplicate on add or modify is reported as a duplicate name. Other DAL errors
				// propagate as they are.
				if (e is DalDuplicateException) { throw new RestDuplicateResourceException("Duplicate name."); }
				
				throw;
			}
		}
	}
}
