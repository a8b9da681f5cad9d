using System.Net;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents the network configuration of a device.
    /// </summary>
    public class DeviceNetwork
    {
        /// <summary>
        /// Wrapped API record; every property reads through to it, so values reflect whatever the
        /// record held when this wrapper was built.
        /// </summary>
        private readonly Galdezo.API.Server.V3.DeviceNetwork _Data;

        /// <summary>
        /// (readonly)
        /// Gets the device's FQDN.
        /// </summary>
        public string FQDN
        {
            get
            {
                return _Data.FQDN;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the device's primary IP address.
        /// </summary>
        public IPAddress IP
        {
            get
            {
                return _Data.IP;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the device's primary subnet.
        /// </summary>
        public IPAddress Subnet
        {
            get
            {
                return _Data.Subnet;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the device's primary network card's MAC address (e.g. AAAAAAAAAAAA).
        /// </summary>
        public string MAC
        {
            get
            {
                return _Data.MAC;
            }
        }

        #region Constructors

        /// <summary>
        /// The inner record is stored as given with no null check; a null inner makes every
        /// property getter throw on first access.
        /// </summary>
        internal DeviceNetwork(Galdezo.API.Server.V3.DeviceNetwork inner) : base()
        {
            this._Data = inner;
        }

        #endregion
    }
}
