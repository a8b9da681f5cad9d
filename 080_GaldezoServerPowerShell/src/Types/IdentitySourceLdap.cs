/*
 * Wraps an LDAP identity source from the server API and, unlike the Azure AD wrapper, lets
 * Federation, Servers and Contexts be set. Nested values are converted on each read: Federation
 * goes through IdentitySourceLdapOAuth2Config.Convert, and each server and context goes through
 * its own Convert into new wrapper arrays. Setters unwrap the values with
 * ReleaseSerializationObject and write them into the same inner object, so
 * ReleaseSerializationObject returns the edited source.
 */
using System;
using System.Text;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents an identity source for LDAP, including Active Directory.
    /// </summary>
    public class IdentitySourceLdap : IdentitySource
    {
        private readonly Galdezo.API.Server.V3.IdentitySourceLdap _Data;

        public IdentitySourceLdapIDProperty IdFormat
        {
            get
            {
                return _Data.IdFormat;
            }
        }
        public IdentitySourceLdapUserPhoto Photos
        {
            get
            {
                return _Data.Photos;
            }
        }
        public IdentitySourceLdapWriteMode WriteMode
        {
            get
            {
                return _Data.WriteMode;
            }
        }
        public IdentitySourceLdapSchemaType Schema
        {
            get
            {
                return _Data.Schema;
            }
        }
        public string Username
        {
            get
            {
                return _Data.Username;
            }
        }
        public string Password
        {
            get
            {
                return _Data.Password;
            }
        }
        public IdentitySourceLdapOAuth2Config Federation
        {
            get
            {
                // Convert returns null when the stored federation is null or not an LDAP OAuth2
                // config, so this getter can return null.
                return IdentitySourceLdapOAuth2Config.Convert(_Data.Federation);
            }
            set
            {
                // ReleaseSerializationObject is called on the argument, so assigning null throws a
                // NullReferenceException instead of clearing the federation.
                _Data.Federation = value.ReleaseSerializationObject();
            }
        }
        public IdentitySourceLdapServer[] Servers
        {
            get
            {
                // A fresh array is built on every read, so changing its slots does not reach
                // _Data.Servers; assign the whole array back instead. Entries that Convert cannot
                // map come back as null.
                IdentitySourceLdapServer[] result = new IdentitySourceLdapServer[_Data.Servers.Length];

                for (int i = 0; i < _Data.Servers.Length; i++)
                    result[i] = IdentitySourceLdapServer.Convert(_Data.Servers[i]);

                return result;
            }
            set
            {
                // For example, assigning two servers builds a two-slot API array of their inner
                // objects and replaces _Data.Servers; an empty array clears the list, and a null
                // element throws.
                Galdezo.API.Server.V3.IdentitySourceLdapServer[] result = new Galdezo.API.Server.V3.IdentitySourceLdapServer[value.Length];

                for (int i = 0; i < value.Length; i++)
                    result[i] = value[i].ReleaseSerializationObject();

                _Data.Servers = result;
            }
        }
        public IdentitySourceLdapContext[] Contexts
        {
            get
            {
                // Same pattern as Servers: each read wraps the stored contexts in new objects, and
                // the length comes from _Data.Contexts, so a null stored array throws here.
                IdentitySourceLdapContext[] result = new IdentitySourceLdapContext[_Data.Contexts.Length];

                for (int i = 0; i < _Data.Contexts.Length; i++)
                    result[i] = IdentitySourceLdapContext.Convert(_Data.Contexts[i]);

                return result;
            }
            set
            {
                Galdezo.API.Server.V3.IdentitySourceLdapContext[] result = new Galdezo.API.Server.V3.IdentitySourceLdapContext[value.Length];

                for (int i = 0; i < value.Length; i++)
                    result[i] = value[i].ReleaseSerializationObject();

                _Data.Contexts = result;
            }
        }
        public IdentitySourceLdapServerDiscovery ServerDiscovery
        {
            get
            {
                return _Data.ServerDiscovery;
            }
        }
        public string Domain
        {
            get
            {
                return _Data.Domain;
            }
        }
        public bool Delta
        {
            get
            {
                return _Data.Delta;
            }
        }
        public bool Secure
        {
            get
            {
                return _Data.Secure;
            }
        }

        #region Constructors

        internal IdentitySourceLdap(Galdezo.API.Server.V3.IdentitySourceLdap inner) : base(inner)
        {
            this._Data = inner;
        }

        internal new Galdezo.API.Server.V3.IdentitySourceLdap ReleaseSerializationObject()
        {
            return _Data;
        }
        #endregion   
    }
}
