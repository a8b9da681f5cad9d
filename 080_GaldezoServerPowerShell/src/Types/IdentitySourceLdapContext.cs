using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents a context to search for users and/or groups.
    /// </summary>
    public class IdentitySourceLdapContext
    {
        /// <summary>
        /// Wrapped API record; the OU, Scope, Users and Groups values are read from it on each
        /// access.
        /// </summary>
        private readonly Galdezo.API.Server.V3.IdentitySourceLdapContext _Data;

        /// <summary>
        /// (readonly)
        /// Gets the name of the organization unit (without leading or trailing slashes, i.e. <c>users/india</c>).
        /// </summary>
        public string OU
        {
            get
            {
                return _Data.OU;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets the scope in which it is searched.
        /// </summary>
        public IdentitySourceLdapContextSearchScope Scope
        {
            get
            {
                return _Data.Scope;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets if this identity source looks for users within this context.
        /// </summary>
        public bool Users
        {
            get
            {
                return _Data.Users;
            }
        }
        /// <summary>
        /// (readonly)
        /// Gets if this identity source looks for groups within this context.
        /// </summary>
        public bool Groups
        {
            get
            {
                return _Data.Groups;
            }
        }

        #region Constructors

        /// <summary>
        /// Stores the record as given; a null inner only fails when a property is read.
        /// </summary>
        internal IdentitySourceLdapContext(Galdezo.API.Server.V3.IdentitySourceLdapContext inner)
        {
            this._Data = inner;
        }

        /// <summary>
        /// Returns the wrapped record itself; the parent's Contexts setter relies on this to
        /// rebuild its array.
        /// </summary>
        internal Galdezo.API.Server.V3.IdentitySourceLdapContext ReleaseSerializationObject()
        {
            return _Data;
        }
        /// <summary>
        /// Returns null for null or for an object of another type, so one bad element becomes a
        /// null array slot rather than an exception.
        /// </summary>
        internal static IdentitySourceLdapContext Convert(object inner)
        {
            if (!(inner is Galdezo.API.Server.V3.IdentitySourceLdapContext))
                return null;

            return new IdentitySourceLdapContext(inner as Galdezo.API.Server.V3.IdentitySourceLdapContext);
        }

        #endregion
    }
}
