/*
 * Wraps an Azure AD identity source from the server API as read-only PowerShell properties. The
 * constructor hands the API object to IdentitySource and also keeps it in a field typed to the
 * Azure AD class. Each getter reads that field on every call, so later changes to the object are
 * seen. ReleaseSerializationObject gives back that same object.
 */
using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents an identity source for Microsoft Azure Active Directory.
    /// </summary>
    public class IdentitySourceAzureAD : IdentitySource
    {
        private readonly Galdezo.API.Server.V3.IdentitySourceAzureAD _Data;

        public string ClientId
        {
            get
            {
                return _Data.ClientId;
            }
        }
        public string ClientSecret
        {
            get
            {
                return _Data.ClientSecret;
            }
        }
        /// <summary>
        /// Enum-typed settings such as Photos, WriteMode and RedirectUriMethod are returned
        /// straight from the inner object without conversion.
        /// </summary>
        public IdentitySourceAzureADUserPhoto Photos
        {
            get
            {
                return _Data.Photos;
            }
        }
        public IdentitySourceAzureADWriteMode WriteMode
        {
            get
            {
                return _Data.WriteMode;
            }
        }
        public bool UseClientIdAsResource
        {
            get
            {
                return _Data.UseClientIdAsResource;
            }
        }
        public Uri TokenUri
        {
            get
            {
                return _Data.TokenUri;
            }
        }
        public Uri AuthorizationUri
        {
            get
            {
                return _Data.AuthorizationUri;
            }
        }
        public Uri LogoutUri
        {
            get
            {
                return _Data.LogoutUri;
            }
        }
        public string DomainHint
        {
            get
            {
                return _Data.DomainHint;
            }
        }
        public bool Delta
        {
            get
            {
                return _Data.Delta;
            }
        }
        public bool IncludeNonSecurityGroups
        {
            get
            {
                return _Data.IncludeNonSecurityGroups;
            }
        }
        public IdentitySourceAzureADRedirectUriMethod RedirectUriMethod
        {
            get
            {
                return _Data.RedirectUriMethod;
            }
        }

        #region Constructors

        /// <summary>
        /// Passes inner to IdentitySource and keeps it here as well, typed to the Azure AD class,
        /// so its specific fields can be read.
        /// </summary>
        internal IdentitySourceAzureAD(Galdezo.API.Server.V3.IdentitySourceAzureAD inner) : base(inner)
        {
            this._Data = inner;
        }

        /// <summary>
        /// new hides the inherited member of this name, so which method runs depends on the static
        /// type of the reference used.
        /// </summary>
        internal new Galdezo.API.Server.V3.IdentitySourceAzureAD ReleaseSerializationObject()
        {
            return _Data;
        }
        #endregion   
    }
}
