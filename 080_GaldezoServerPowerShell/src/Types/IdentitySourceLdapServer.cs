using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents a server of a LDAP identity source.
    /// </summary>
    public class IdentitySourceLdapServer
    {
        /// <summary>
        /// Wrapped API record; every property reads straight through to it.
        /// </summary>
        private readonly Galdezo.API.Server.V3.IdentitySourceLdapServer _Data;

        /// <summary>
        /// (readonly)
        /// Gets typically the FQDN or IP address of the server. When <see cref="Galdezo.API.Server.V3.IdentitySourceLdapServer.Advanced"/> is set, the name is used to access the attribute 
        /// holding the server's address. This can be useful if you let another instance to discover it's context and namespaces.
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
        /// Gets the host address.
        /// </summary>
        public string Address
        {
            get
            {
                return _Data.Address;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets if LDAPS is used to connect to the server. Use <see cref="Port"/> to set the access port.
        /// </summary>
        public bool Secure
        {
            get
            {
                return _Data.Secure;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the port of the LDAP service.
        /// </summary>
        public UInt16 Port
        {
            // Port is a UInt16, so it always falls within 0 to 65535.
            get
            {
                return _Data.Port;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the priority of the server.
        /// </summary>
        public int Priority
        {
            get
            {
                return _Data.Priority;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the page size.
        /// </summary>
        public int PageSize
        {
            get
            {
                return _Data.PageSize;
            }
        }
        /// <summary>
        /// Returned as stored; the time unit is set by the record, not by this wrapper.
        /// </summary>
        public int ConnectionTimeout
        {
            get
            {
                return _Data.ConnectionTimeout;
            }
        }
        public int SearchTimeout
        {
            get
            {
                return _Data.SearchTimeout;
            }
        }

        #region Constructors

        /// <summary>
        /// Stores the record as given; Convert only calls this with a non-null instance of the
        /// right type.
        /// </summary>
        internal IdentitySourceLdapServer(Galdezo.API.Server.V3.IdentitySourceLdapServer inner)
        {
            this._Data = inner;
        }

        /// <summary>
        /// Returns the wrapped record itself, which the parent's Servers setter copies into its new
        /// array.
        /// </summary>
        internal Galdezo.API.Server.V3.IdentitySourceLdapServer ReleaseSerializationObject()
        {
            return _Data;
        }
        /// <summary>
        /// Returns null for null or for an object of another type, so one such element yields a
        /// null slot in the Servers array.
        /// </summary>
        internal static IdentitySourceLdapServer Convert(object inner)
        {
            if (!(inner is Galdezo.API.Server.V3.IdentitySourceLdapServer))
                return null;

            return new IdentitySourceLdapServer(inner as Galdezo.API.Server.V3.IdentitySourceLdapServer);
        }

        #endregion
    }
}
