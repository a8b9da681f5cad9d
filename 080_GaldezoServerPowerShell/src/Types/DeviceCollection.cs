using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents a group of subscribed devices.
    /// </summary>
    public class DeviceCollection : Entity<Guid>
    {
        /// <summary>
        /// Wrapped API record; subclasses keep their own typed reference to the same object.
        /// </summary>
        private readonly Galdezo.API.Server.V3.DeviceCollection _Data;

        /// <summary>
        /// (readonly)
        /// Gets the name of the collection.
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
        /// Gets the type of the collection (i.e. <see cref="IdentityCollectionType.Static"/> or <see cref="IdentityCollectionType.Dynamic"/>).
        /// </summary>
        public IdentityCollectionType Type
        {
            get
            {
                return _Data.Type;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the description of the collection.
        /// </summary>
        public string Description
        {
            get
            {
                return _Data.Description;
            }
        }

        #region Constructors

        /// <summary>
        /// The ID is taken from inner before the body runs, so a null inner throws at construction.
        /// </summary>
        internal DeviceCollection(Galdezo.API.Server.V3.DeviceCollection inner) : base(inner.ID)
        {
            this._Data = inner;
        }

        /// <summary>
        /// Returns the wrapped record itself; subclasses hide this with a version returning their
        /// more specific type.
        /// </summary>
        internal Galdezo.API.Server.V3.DeviceCollection ReleaseSerializationObject()
        {
            return _Data;
        }
        #endregion
    }
}
