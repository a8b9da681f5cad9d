/*
 * Wraps the OAuth2 settings of an Azure AD identity source as read-only properties. Unlike the
 * identity source classes, it has no base type and no ID. Convert turns an untyped value into a
 * wrapper, and ReleaseSerializationObject returns the wrapped object unchanged, so a wrapper can
 * be read and handed back without copying.
 */
using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class IdentitySourceAzureADOAuth2Config
    {
        private readonly Galdezo.API.Server.V3.IdentitySourceAzureADOAuth2Config _Data;

        /// <summary>
        /// Read straight from the API object, like every property here; the wrapper does not
        /// interpret this flag or the settings that follow.
        /// </summary>
        public bool Override
        {
            get
            {
                return _Data.Override;
            }
        }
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

        #region Constructors

        internal IdentitySourceAzureADOAuth2Config(Galdezo.API.Server.V3.IdentitySourceAzureADOAuth2Config inner)
        {
            this._Data = inner;
        }

        internal Galdezo.API.Server.V3.IdentitySourceAzureADOAuth2Config ReleaseSerializationObject()
        {
            return _Data;
        }
        /// <summary>
        /// Takes object, so a loosely typed value can be passed in; null or any other type yields
        /// null rather than an exception, e.g. Convert(null) returns null.
        /// </summary>
        internal static IdentitySourceAzureADOAuth2Config Convert(object inner)
        {
            if (!(inner is Galdezo.API.Server.V3.IdentitySourceAzureADOAuth2Config))
                return null;

            // The is check above guarantees the as cast succeeds, so the constructor never
            // receives null from here.
            return new IdentitySourceAzureADOAuth2Config(inner as Galdezo.API.Server.V3.IdentitySourceAzureADOAuth2Config);
        }

        #endregion
    }
}
