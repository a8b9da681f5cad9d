using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents a device which has subscribed to the server.
    /// </summary>
    public class Device : Entity<Guid>
    {
        /// <summary>
        /// Kept so ReleaseSerializationObject can hand back the same record that was wrapped.
        /// </summary>
        private readonly Galdezo.API.Server.V3.Device _Data;

        /// <summary>
        /// Sub-wrappers are created once in the constructor, so repeated property reads return the
        /// same instances.
        /// </summary>
        private readonly DeviceAgent _Agent;
        private readonly DeviceHardware _Hardware;
        private readonly DeviceNetwork _Network;
        private readonly DevicePlatform _Platform;
        private readonly IdentityRef _LastLoggedOn;

        /// <summary>
        /// (readonly)
        /// Gets the device's natural name (i.e. CLIENT1).
        /// </summary>
        public string Name
        {
            get
            {
                return _Data.Name;
            }
        }

        /// <summary>
        /// (readonly)
        /// Gets the agent's status (i.e. it's version and last contact).
        /// </summary>
        public DeviceAgent Agent
        {
            get
            {
                return _Agent;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the hardware configuration.
        /// </summary>
        public DeviceHardware Hardware
        {
            get
            {
                return _Hardware;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the device's network configuration.
        /// </summary>
        public DeviceNetwork Network
        {
            get
            {
                return _Network;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the device's platform information.
        /// </summary>
        public DevicePlatform Platform
        {
            get
            {
                return _Platform;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets a reference to the identity the current user was logged on the last time he logged on on this device (if ever). May be <c>null</c>.
        /// </summary>
        public IdentityRef LastLoggedOn
        {
            get
            {
                return _LastLoggedOn;
            }
        }

        #region Constructors

        /// <summary>
        /// inner.ID is read before the body runs, so a null inner throws here rather than later.
        /// </summary>
        internal Device(Galdezo.API.Server.V3.Device inner) : base(inner.ID)
        {
            this._Data = inner;

            // Each sub-wrapper is always created, even when the inner part is null; a null part
            // only fails when one of its properties is read.
            this._Agent    = new DeviceAgent(inner.Agent);
            this._Hardware = new DeviceHardware(inner.Hardware);
            this._Network  = new DeviceNetwork(inner.Network);
            this._Platform = new DevicePlatform(inner.Platform);

            // LastLoggedOn is null when inner.LastIdentityRef is null (no user has logged on).
            this._LastLoggedOn = inner.LastIdentityRef == null ? null : new IdentityRef(inner.LastIdentityRef);
        }

        /// <summary>
        /// Returns the same wrapped record, not a copy, so changes made through it are visible
        /// through this wrapper.
        /// </summary>
        internal Galdezo.API.Server.V3.Device ReleaseSerializationObject()
        {
            return _Data;
        }

        #endregion
    }
}
