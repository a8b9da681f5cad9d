/*
 * Wraps the OAuth2 federation settings of an LDAP identity source as read-only properties.
 * IdentitySourceLdap builds it through Convert when Federation is read and unwraps it with
 * ReleaseSerializationObject when Federation is set, so the object handed back is the one that was
 * wrapped. Compared with the Azure AD config, it adds RedirectURIMethod and TokenType and has no
 * Override flag.
 */
using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class IdentitySourceLdapOAuth2Config
    {
        /// <summary>
        /// Kept by reference and read live by every getter; the wrapper itself never changes it.
        /// </summary>
        private readonly Galdezo.API.Server.V3.IdentitySourceLdapOAuth2Config _Data;

        public string ClientID
        {
            get
            {
                return _Data.ClientID;
            }
        }
        public string ClientSecret
        {
            get
            {
                return _Data.ClientSecret;
            }
        }
        public Uri TokenURI
        {
            get
            {
                return _Data.TokenURI;
            }
        }
        public Uri AuthorizationURI
        {
            get
            {
                return _Data.AuthorizationURI;
            }
        }
        public IdentitySourceLdapRedirectUriMethod RedirectURIMethod
        {
            get
            {
                return _Data.RedirectURIMethod;
            }
        }
        public Uri RedirectURI
        {
            get
            {
                return _Data.RedirectURI;
            }
        }
        public Uri LogoutURI
        {
            get
            {
                return _Data.LogoutURI;
            }
        }
        public string Resource
        {
            get
            {
                return _Data.Resource;
            }
        }
        public string Scope
        {
            get
            {
                return _Data.Scope;
            }
        }
        public bool UseAuthorizationHeader
        {
            get
            {
                return _Data.UseAuthorizationHeader;
            }
        }
        public string ClaimAttribute
        {
            get
            {
                return _Data.ClaimAttribute;
            }
        }
        public IdentitySourceLdapTokenType TokenType
        {
            get
            {
                return _Data.TokenType;
            }
        }

        #region Constructors

        /// <summary>
        /// Stores inner without a null check, so a null inner only fails later, when a property is
        /// read.
        /// </summary>
        internal IdentitySourceLdapOAuth2Config(Galdezo.API.Server.V3.IdentitySourceLdapOAuth2Config inner)
        {
            this._Data = inner;
        }

        internal Galdezo.API.Server.V3.IdentitySourceLdapOAuth2Config ReleaseSerializationObject()
        {
            return _Data;
        }
        /// <summary>
        /// Accepts any value; null or another type returns null, which the Federation getter passes
        /// on.
        /// </summary>
        internal static IdentitySourceLdapOAuth2Config Convert(object inner)
        {
            if (!(inner is Galdezo.API.Server.V3.IdentitySourceLdapOAuth2Config))
                return null;

            // The preceding is test means the as cast cannot yield null here.
            return new IdentitySourceLdapOAuth2Config(inner as Galdezo.API.Server.V3.IdentitySourceLdapOAuth2Config);
        }

        #endregion
    }
}
