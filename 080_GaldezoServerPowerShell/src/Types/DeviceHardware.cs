using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents the hardware configuration of a device.
    /// </summary>
    public class DeviceHardware
    {
        /// <summary>
        /// Wrapped API record backing the read-only Manufacturer and Model views.
        /// </summary>
        private readonly Galdezo.API.Server.V3.DeviceHardware _Data;

        /// <summary>
        /// (readonly)
        /// Gets the manufacturer as reported by the device's firmware (e.g. Lenovo).
        /// </summary>
        public string Manufacturer
        {
            get
            {
                return _Data.Manufacturer;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the model name as reported by the device's firmware (e.g. ThinkPad T420). 
        /// </summary>
        public string Model
        {
            get
            {
                return _Data.Model;
            }
        }

        #region Constructors

        /// <summary>
        /// Stores the record without copying or checking it; a null inner fails only when a
        /// property is read.
        /// </summary>
        internal DeviceHardware(Galdezo.API.Server.V3.DeviceHardware inner) : base()
        {
            this._Data = inner;
        }

        #endregion
    }
}
