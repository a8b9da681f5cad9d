/*
 * Defines an LDAP identity source and the nested values that configure it: servers to connect to,
 * search contexts, and an OAuth2 block for federated sign-in. The server and context types carry
 * defaults, so only the fields that differ from those defaults need setting. IdentitySourceLdap
 * inherits the common source behaviour, including patching, synchronization and child collections,
 * and adds directory-specific settings.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3
{
    [RestResource]
    public class Container
    {
        public Container() { }

        /// <summary>
        /// DN and Name have private setters, so outside code can read but not assign them.
        /// </summary>
        [RestProperty]
        public string DN { get; private set; }
        [RestProperty]
        public string Name { get; private set; }
    }

    [RestResource]
    public class IdentitySourceLdapContext
    {
        [RestProperty]
        public string OU { get; set; }
        /// <summary>
        /// A new context searches the whole subtree below OU and includes both users and groups
        /// unless these are changed.
        /// </summary>
        [RestProperty]
        public IdentitySourceLdapContextSearchScope Scope { get; set; } = IdentitySourceLdapContextSearchScope.Subtree;
        [RestProperty]
        public bool Users { get; set; } = true;
        [RestProperty]
        public bool Groups { get; set; } = true;
    }

    [RestResource]
    public class IdentitySourceLdapServer
    {
        [RestProperty]
        public string Name { get; set; }
        [RestProperty]
        public string Address { get; set; }
        /// <summary>
        /// 389 is the standard LDAP port; Secure is a separate flag and does not alter Port, so a
        /// server on another port needs Port set explicitly.
        /// </summary>
        [RestProperty]
        public ushort Port { get; set; } = 389;
        [RestProperty]
        public bool Secure { get; set; }
        /// <summary>
        /// Priority, PageSize and the two timeouts default to 100, 1000, 15 and 15 and are passed
        /// along as plain integers.
        /// </summary>
        [RestProperty]
        public int Priority { get; set; } = 100;
        [RestProperty]
        public int PageSize { get; set; } = 1000;
        [RestProperty]
        public int ConnectionTimeout { get; set; } = 15;
        [RestProperty]
        public int SearchTimeout { get; set; } = 15;
    }

    [RestResource]
    public class IdentitySourceLdapOAuth2Config
    {
        /// <summary>
        /// ClientID, TokenURI and AuthorizationURI are marked Required and not Nullable, so this
        /// block is expected to carry all three whenever Federation is set.
        /// </summary>
        [RestProperty(Required = true, Nullable = false)]
        public string ClientID { get; set; }
        [RestProperty]
        public string ClientSecret { get; set; }

        [RestProperty(Required = true, Nullable = false)]
        public Uri TokenURI { get; set; }

        /// <summary>
        /// http://host:port/path
        /// </summary>
        [RestProperty(Required = true, Nullable = false)]
        public Uri AuthorizationURI { get; set; }
        [RestProperty]
        public IdentitySourceLdapRedirectUriMethod RedirectURIMethod { get; set; }

        /// <summary>
        /// http://host:port/path
        /// </summary>
        [RestProperty]
        public Uri RedirectURI { get; set; }

        /// <summary>
        /// http://host:port/path
        /// </summary>
        [RestProperty]
        public Uri LogoutURI { get; set; }
        [RestProperty]
        public string Resource { get; set; }
        [RestProperty]
        public string Scope { get; set; }
        [RestProperty]
        public bool UseAuthorizationHeader { get; set; }
        [RestProperty]
        public string ClaimAttribute { get; set; }
        [RestProperty]
        public IdentitySourceLdapTokenType TokenType { get; set; }
    }

    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.IdentitySource.Ldap.Provider")]
    public class IdentitySourceLdap : IdentitySource
    {
        /// <summary>
        /// Servers and Contexts start as empty arrays rather than null, so code can enumerate them
        /// on a new instance without a null check.
        /// </summary>
        [RestProperty]
        public IdentitySourceLdapServer[] Servers { get; set; } = new IdentitySourceLdapServer[0];
        [RestProperty]
        public IdentitySourceLdapContext[] Contexts { get; set; } = new IdentitySourceLdapContext[0];
        [RestProperty]
        public IdentitySourceLdapIDProperty IdFormat { get; set; }
        [RestProperty]
        public IdentitySourceLdapUserPhoto Photos { get; set; }
        [RestProperty]
        public IdentitySourceLdapWriteMode WriteMode { get; set; }
        [RestProperty]
        public IdentitySourceLdapSchemaType Schema { get; set; }
        [RestProperty]
        public string Username { get; set; }
        [RestProperty]
        public string Password { get; set; }
        [RestProperty]
        public IdentitySourceLdapOAuth2Config Federation { get; set; }

        [RestProperty]
        public IdentitySourceLdapServerDiscovery ServerDiscovery { get; set; }
        [RestProperty]
        public string Domain { get; set; }

        [RestProperty]
        public bool Delta { get; set; }
        /// <summary>
        /// This Secure flag belongs to the source itself, apart from the per-server Secure flag in
        /// IdentitySourceLdapServer.
        /// </summary>
        [RestProperty]
        public bool Secure { get; set; }
        public IdentitySourceLdap() { }
        public IdentitySourceLdap(Guid id) : base(id) { }
    }

}
