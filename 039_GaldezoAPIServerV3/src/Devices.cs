/*
 * Models devices and device collections and gives accessors to reach them over REST.
 * DevicePlatform, DeviceNetwork, DeviceHardware and DeviceAgent are read-only parts of a Device,
 * while Device and DeviceCollection are entities whose child properties build fresh accessors from
 * their own client and path on each read. Devices works under "/devices" and lists through "/all"
 * and "/all/filter", DeviceCollections works under "/collections", and DeviceCollectionMembers
 * uses a collection's own path unchanged. Both Wake methods post a server action and return the
 * Task resource the server answers with.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Represents a Device Platform (such as operating system and hardware architecture).
    /// </summary>
    [RestResource]
    public class DevicePlatform
    {
        /// <summary>
        /// The platform ID.
        /// </summary>
        [RestProperty] public DevicePlatformOS ID { get; protected set; }
        /// <summary>
        /// The platform type.
        /// </summary>
        [RestProperty] public DevicePlatformType Type { get; protected set; }
        /// <summary>
        /// The primary language of the platform.
        /// </summary>
        [RestProperty] public string Language { get; protected set; }
        /// <summary>
        /// The platform name.
        /// </summary>
        [RestProperty] public string Name { get; protected set; }
        /// <summary>
        /// The platform version.
        /// </summary>
        [RestProperty] public global::System.Version Version { get; protected set; }
        /// <summary>
        /// The platform architecture.
        /// </summary>
        [RestProperty] public DevicePlatformArchitecture Architecture { get; protected set; }


        /// <summary>
        /// The internal constructor keeps code outside the assembly from creating platforms; values
        /// are set only through the protected setters.
        /// </summary>
        internal DevicePlatform() { }
    }

    /// <summary>
    /// Represents a Device Network (such as Settings).
    /// </summary>
    [RestResource]
    public class DeviceNetwork
    {
        [RestProperty] public string FQDN { get; protected set; }
        /// <summary>
        /// IP and Subnet are parsed System.Net.IPAddress values, while MAC and FQDN stay plain
        /// strings.
        /// </summary>
        [RestProperty] public IPAddress IP { get; protected set; }
        [RestProperty] public IPAddress Subnet { get; protected set; }
        [RestProperty] public string MAC { get; protected set; }

        internal DeviceNetwork() { }
    }

    [RestResource]
    public class DeviceHardware
    {
        [RestProperty] public string Manufacturer { get; protected set; }
        [RestProperty] public string Model { get; protected set; }        

        internal DeviceHardware() { }
    }

    [RestResource]
    public class DeviceAgent
    {
        /// <summary>
        /// The agent version is a System.Version and LastContact a DateTime, both read-only to
        /// callers.
        /// </summary>
        [RestProperty] public global::System.Version Version { get; protected set; }
        [RestProperty] public global::System.DateTime LastContact { get; protected set; }

        internal DeviceAgent() { }
    }

    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Device")]
    public class Device : Entity<global::System.Guid>
    {
        [RestProperty] public DeviceAgent Agent { get; protected set; }
        [RestProperty] public string Name { get; set; }
        [RestProperty] public DevicePlatform Platform { get; protected set; }
        [RestProperty] public DeviceNetwork Network { get; protected set; }
        [RestProperty] public DeviceHardware Hardware { get; protected set; }
        /// <summary>
        /// Apart from Name, every property here has a protected setter, so only Name can be changed
        /// by callers.
        /// </summary>
        [RestProperty] public IdentityRef LastIdentityRef { get; protected set; }

        #region Children

        /// <summary>
        /// Auditing and general events share the Events type and are told apart by EventKind.
        /// </summary>
        public Events AuditingEvents => new Events(client, path, EventKind.Auditing);
        public Events Events => new Events(client, path, EventKind.Events);
        /// <summary>
        /// Settings is scoped to this device's path, so it reads the settings of this device.
        /// </summary>
        public Settings Settings => new Settings(client, path);

        #endregion Children

        internal Device() { }

        /// <summary>
        /// The public id constructor lets callers make a reference to an existing device, for
        /// example to pass to Members.Add or Remove.
        /// </summary>
        public Device(global::System.Guid id) : base(id) { }

        public void Delete()
        {
            client.Delete(path);
        }
    }

    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.DeviceCollection")]
    public class DeviceCollection : IdentityCollection
    {
        #region Children

        /// <summary>
        /// The members accessor gets this collection's path with no suffix added.
        /// </summary>
        public DeviceCollectionMembers Members => new DeviceCollectionMembers(client, path);

        #endregion Children

        public DeviceCollection() { }

        public DeviceCollection(global::System.Guid id) : base(id) { }

        #region Patch

        /// <summary>
        /// These Patch methods hide the base versions with new so that they return a
        /// DeviceCollection.
        /// </summary>
        public new DeviceCollection Patch(global::System.Collections.Generic.HashSet<string> changes)
        {
            return Patch(this, changes);
        }

        public new DeviceCollection Patch(DeviceCollection data, global::System.Collections.Generic.HashSet<string> changes)
        {
            return client.Patch<DeviceCollection>(path, data, changes.ToArray());
        }

        #endregion Patch
    }

    public class DeviceCollectionMembers
    {
        private readonly RestClient context;
        private readonly string path;

        internal DeviceCollectionMembers(RestClient context, string path)
        {
            this.context = context;
            // Appending "" leaves the path unchanged, so members are addressed at the collection's
            // own URL.
            this.path = path + "";
        }

        public void Add(Device device)
        {
            // Adding and removing both send the device to the collection's path; the server's
            // reply is not returned.
            context.Add<Device>(path + "", device);
        }

        public Device Get(global::System.Guid id)
        {
            return context.Get<Device>(path + "" + id.ToString());
        }

        public global::System.Collections.Generic.IEnumerable<Device> List()
        {
            // Without parameters, the list is read straight from the collection path.
            return context.List<Device>(path);
        }

        public global::System.Collections.Generic.IEnumerable<Device> List(global::System.Collections.Generic.IDictionary<string, object> parameters)
        {
            return context.List<Device>(context.ConstructPath(path, parameters));
        }

        public void Remove(Device device)
        {
            context.Remove<Device>(path + "", device);
        }
    }

    public class DeviceCollections
    {
        private readonly RestClient context;
        private readonly string path;

        internal DeviceCollections(RestClient context, string path)
        {
            this.context = context;
            // Collections live under the parent path plus "/collections", separate from the
            // "/devices" paths below.
            this.path = path + "/collections";
        }

        public DeviceCollection Create(DeviceCollection data)
        {
            return context.Create<DeviceCollection>(path, data);
        }

        public DeviceCollection Get(global::System.Guid id)
        {
            return context.Get<DeviceCollection>(path + "/" + id.ToString());
        }

        public global::System.Collections.Generic.IEnumerable<DeviceCollection> List()
        {
            return context.List<DeviceCollection>(path);
        }

        public global::System.Collections.Generic.IEnumerable<DeviceCollection> List(global::System.Collections.Generic.IDictionary<string, object> parameters)
        {
            return context.List<DeviceCollection>(context.ConstructPath(path, parameters));
        }

        public DeviceCollection Patch(DeviceCollection data, global::System.Collections.Generic.HashSet<string> changes)
        {
            // Patching by data uses data.ID, so the object must hold the ID of an existing
            // collection.
            return Patch(data.ID, data, changes);
        }

        public DeviceCollection Patch(global::System.Guid id, DeviceCollection data, global::System.Collections.Generic.HashSet<string> changes)
        {
            return context.Patch<DeviceCollection>(path + "/" + id.ToString(), data, changes.ToArray());
        }

        public void Delete(global::System.Guid id)
        {
            context.Delete(path + "/" + id.ToString());
        }

        public Task Wake(global::System.Guid id)
        {
            // Waking a collection posts to ".../collections/<id>/wake" and returns the Task the
            // server reports.
            return context.Action<Task>(path + "/" + id.ToString() + "/wake");
        }
    }

    public class Devices
    {
        private readonly RestClient context;
        private readonly string path;

        internal Devices(RestClient context, string path)
        {
            this.context = context;
            this.path = path + "/devices";
        }

        public Device Get(global::System.Guid id)
        {
            return context.Get<Device>(path + "/" + id.ToString());
        }

        public global::System.Collections.Generic.IEnumerable<Device> List()
        {
            // Listing every device reads ".../devices/all" rather than the bare "/devices" path.
            return context.List<Device>(path + "/all");
        }

        public global::System.Collections.Generic.IEnumerable<Device> List(global::System.Collections.Generic.IDictionary<string, object> parameters)
        {
            // Filtered listing adds "/all/filter" before ConstructPath applies the parameters.
            return context.List<Device>(context.ConstructPath(path + "/all/filter", parameters));
        }

        public void Delete(global::System.Guid id)
        {
            context.Delete(path + "/" + id.ToString());
        }

		/// <summary>
		/// The ids go in a JSON body rather than the URL; calling Wake() with no arguments sends an
		/// empty array.
		/// </summary>
		public Task Wake(params global::System.Guid[] ids)
		{
			return context.Action<Task>(path + "/wake", new global::System.Collections.Generic.Dictionary<string, object>{ 
				{ "ids", ids }
			}, "application/json");
		}
	}
}
