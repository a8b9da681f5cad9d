using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents the configuration and status of a device's Galdezo Agent.
    /// </summary>
    public class DeviceAgent
    {
        /// <summary>
        /// Wrapped API record; Version and LastContact are read from it on each access, not cached
        /// here.
        /// </summary>
        private readonly Galdezo.API.Server.V3.DeviceAgent _Data;

        /// <summary>
        /// (readonly)
        /// Gets the version of the Galdezo Agent.
        /// 
        /// HINT: This can be outdated right after a successful upgrade, because version numbers are only updated after a restart.
        /// </summary>
        public Version Version
        {
            get
            {
                return _Data.Version;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the timestamp of the last recorded contact of that Galdezo Agent.
        /// </summary>
        public DateTime LastContact
        {
            get
            {
                return _Data.LastContact;
            }
        }

        #region Constructors

        /// <summary>
        /// Stores the record as given; a null inner throws on the first property read rather than
        /// here.
        /// </summary>
        internal DeviceAgent(Galdezo.API.Server.V3.DeviceAgent inner) : base()
        {
            this._Data = inner;
        }

        #endregion
    }
}
