/*
 * Wraps device registration records from the server API for PowerShell. DeviceRegistration reads
 * enabled state, name, description and type from the inner object and passes its ID to
 * Entity<Guid>. Two internal subclasses add a certificate reference, and the enrollment one also
 * adds an enhanced key usage. Each subclass keeps its own field typed to the matching API class,
 * and that field points at the same object passed to the base constructor.
 */
using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents an 'common' device registration.
    /// </summary>
    public class DeviceRegistration : Entity<Guid>
    {
        /// <summary>
        /// Held by reference, not copied, so every getter reflects the current state of the API
        /// object.
        /// </summary>
        private readonly Galdezo.API.Server.V3.DeviceRegistration _Data;

        /// <summary>
        /// (readonly)
        /// Gets whether the registration is enabled or not.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _Data.Enabled;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get
            {
                return _Data.Description;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the name of the registration.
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
        /// Gets the type of the registration.
        /// </summary>
        public string Type
        {
            get
            {
                return _Data.Type;
            }
        }

        #region Constructors

        internal DeviceRegistration(Galdezo.API.Server.V3.DeviceRegistration inner) : base(inner.ID)
        {
            this._Data = inner;
        }

        internal Galdezo.API.Server.V3.DeviceRegistration ReleaseSerializationObject()
        {
            return _Data;
        }
        #endregion
    }

    /// <summary>
    /// Internal, so it can only be built within this assembly even though its properties are
    /// public.
    /// </summary>
    internal class DeviceRegistrationCertificate : DeviceRegistration
    {
        private readonly Galdezo.API.Server.V3.DeviceRegistrationCertificate _Data;

        public EntityRef CertificateRef
        {
            get
            {
                // Builds a new EntityRef from the API reference on each read instead of caching
                // one.
                return EntityRef.FromEntityRef(_Data.CertificateRef);
            }
        }

        #region Constructors

        internal DeviceRegistrationCertificate(Galdezo.API.Server.V3.DeviceRegistrationCertificate inner) : base(inner)
        {
            this._Data = inner;
        }
        /// <summary>
        /// Hides the base method with new, so which method runs depends on the static type of the
        /// reference, but both return the same object.
        /// </summary>
        internal new Galdezo.API.Server.V3.DeviceRegistrationCertificate ReleaseSerializationObject()
        {
            return _Data;
        }

        #endregion
    }

    internal class DeviceRegistrationCertificateEnrollment : DeviceRegistration
    {
        private readonly Galdezo.API.Server.V3.DeviceRegistrationCertificateEnrollment _Data;

        public EntityRef CertificateRef
        {
            get
            {
                return EntityRef.FromEntityRef(_Data.CertificateRef);
            }
        }
        public string EnhancedKeyUsage
        {
            get
            {
                return _Data.EnhancedKeyUsage;
            }
        }

        #region Constructors

        /// <summary>
        /// base(inner) gives DeviceRegistration the same object, so the shared properties and this
        /// subclass's fields read from one instance.
        /// </summary>
        internal DeviceRegistrationCertificateEnrollment(Galdezo.API.Server.V3.DeviceRegistrationCertificateEnrollment inner) : base(inner)
        {
            this._Data = inner;
        }
        internal new Galdezo.API.Server.V3.DeviceRegistrationCertificateEnrollment ReleaseSerializationObject()
        {
            return _Data;
        }

        #endregion
    }
}
