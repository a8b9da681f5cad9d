/*
 * Wraps a static device collection and adds nothing to DeviceCollection except a field and a
 * release method typed to the static API class.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class DeviceCollectionStatic : DeviceCollection
    {
        private readonly Galdezo.API.Server.V3.DeviceCollectionStatic _Data;

        #region Constructors

        internal DeviceCollectionStatic(Galdezo.API.Server.V3.DeviceCollectionStatic inner) : base(inner)
        {
            this._Data = inner;
        }

        /// <summary>
        /// Hides the base method and returns the same inner object with the narrower type.
        /// </summary>
        internal new Galdezo.API.Server.V3.DeviceCollectionStatic ReleaseSerializationObject()
        {
            return _Data;
        }
        #endregion
    }
}
