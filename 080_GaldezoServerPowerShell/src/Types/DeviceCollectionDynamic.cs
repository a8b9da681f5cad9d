/*
 * Wraps a dynamic device collection, adding a Script that can be read and set on the wrapped API
 * object.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class DeviceCollectionDynamic : DeviceCollection
    {
        private readonly Galdezo.API.Server.V3.DeviceCollectionDynamic _Data;

        public Galdezo.API.Server.V3.Script Script
        {
            get
            {
                return _Data.Script;
            }
            set
            {
                // Writes into the same inner object that was passed to the base class, so
                // ReleaseSerializationObject returns it with the new script.
                _Data.Script = value;
            }
        }

        #region Constructors

        internal DeviceCollectionDynamic(Galdezo.API.Server.V3.DeviceCollectionDynamic inner) : base(inner)
        {
            this._Data = inner;
        }

        internal new Galdezo.API.Server.V3.DeviceCollectionDynamic ReleaseSerializationObject()
        {
            return _Data;
        }
        #endregion
    }
}
