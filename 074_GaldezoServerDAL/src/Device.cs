using Galdezo.DAL;

using System;

namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Stored record for one managed computer, keyed by a Guid through DataObject. The setters only
    /// assign fields and check nothing, so null strings and a zero byte are accepted as they are.
    /// </summary>
    public class Device :
        DataObject<Guid>
    {
        #region Accessor fields

        /// <summary>
        /// Guid.Empty is a valid value for this field, since nothing here requires a parent to be
        /// set.
        /// </summary>
        private Guid parent;
        private string name;
        private string fqdn;
        private string ip;
        private string subnet;
        private string mac;
        private string agentVersion;
        /// <summary>
        /// Platform, PlatformType and PlatformArch are raw byte codes held as given, limited to 0
        /// through 255. Their meaning is set wherever they are written, not here.
        /// </summary>
        private byte platform;
        private byte platformType;
        private string platformName;
        private string platformVersion;
        private byte platformArch;
        private string platformLanguage;
        private string manufacturer;
        private string model;
        /// <summary>
        /// Null means the device has never reported in, which is distinct from any real time.
        /// </summary>
        private DateTime? lastContact;
        private string lastIdentity;

        #endregion
        #region Properties

        /// <summary>gets or sets the parent of the Device</summary>
        public Guid Parent {
            get {
                return this.parent;
            }
            set {
                this.parent = value;
            }
        }
        /// <summary>gets or sets the name of the Device</summary>
        public string Name {
            get {
                return this.name;
            }
            set {
                this.name = value;
            }
        }
        /// <summary>gets or sets the fQD n of the Device</summary>
        public string FQDN {
            get {
                return this.fqdn;
            }
            set {
                this.fqdn = value;
            }
        }
        /// <summary>gets or sets the iP of the Device</summary>
        public string IP {
            get {
                return this.ip;
            }
            set {
                this.ip = value;
            }
        }
        /// <summary>gets or sets the subnet of the Device</summary>
        public string Subnet {
            get {
                return this.subnet;
            }
            set {
                this.subnet = value;
            }
        }
        /// <summary>gets or sets the mAC of the Device</summary>
        public string MAC {
            get {
                return this.mac;
            }
            set {
                this.mac = value;
            }
        }
        /// <summary>gets or sets the agentVersion of the Device</summary>
        public string AgentVersion {
            get {
                return this.agentVersion;
            }
            set {
                this.agentVersion = value;
            }
        }
        /// <summary>gets or sets the platform of the Device</summary>
        public byte Platform {
            get {
                return this.platform;
            }
            set {
                this.platform = value;
            }
        }
        /// <summary>gets or sets the platformType of the Device</summary>
        public byte PlatformType {
            get {
                return this.platformType;
            }
            set {
                this.platformType = value;
            }
        }
        /// <summary>gets or sets the platformName of the Device</summary>
        public string PlatformName {
            get {
                return this.platformName;
            }
            set {
                this.platformName = value;
            }
        }
        /// <summary>gets or sets the platformVersion of the Device</summary>
        public string PlatformVersion {
            get {
                return this.platformVersion;
            }
            set {
                this.platformVersion = value;
            }
        }
        /// <summary>gets or sets the platformArch of the Device</summary>
        public byte PlatformArch {
            get {
                return this.platformArch;
            }
            set {
                this.platformArch = value;
            }
        }
        /// <summary>gets or sets the platformLanguage of the Device</summary>
        public string PlatformLanguage {
            get {
                return this.platformLanguage;
            }
            set {
                this.platformLanguage = value;
            }
        }
        /// <summary>gets or sets the manufacturer of the Device</summary>
        public string Manufacturer {
            get {
                return this.manufacturer;
            }
            set {
                this.manufacturer = value;
            }
        }
        /// <summary>gets or sets the model of the Device</summary>
        public string Model {
            get {
                return this.model;
            }
            set {
                this.model = value;
            }
        }
        /// <summary>gets or sets the lastContact of the Device</summary>
        public DateTime? LastContact {
            get {
                return this.lastContact;
            }
            set {
                this.lastContact = value;
            }
        }
        /// <summary>gets or sets the lastIdentity of the Device</summary>
        public string LastIdentity {
            get {
                return this.lastIdentity;
            }
            set {
                this.lastIdentity = value;
            }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Marks a record created in memory as New and gives it a fresh identifier from
        /// SequentialGuid rather than a random Guid, so ids issued one after another stay in order.
        /// Use this constructor only for devices that do not exist in the store yet.
        /// </summary>
        public Device()
            : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        /// <summary>
        /// Rebuilds an existing record with the identifier it already has and marks it Loaded.
        /// Passing a new Guid here would give an object that claims to be stored but matches no
        /// stored row.
        /// </summary>
        public Device(Guid id)
            : base(DataObjectState.ReadOnly, id)
        {
        }

        #endregion
    }
}
