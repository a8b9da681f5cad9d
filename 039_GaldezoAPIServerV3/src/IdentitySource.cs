/*
 * Defines the base identity source entity together with its lockout and password policy settings
 * and the configuration used for Azure AD sources. IdentitySource holds the common properties.
 * From its own client and path it hands out wrappers for users, groups, identities, contacts,
 * authenticator assignments and auditing events, each created anew on every access. It can patch
 * itself with a named set of changed properties, start a synchronization action and delete itself.
 * IdentitySourceAzureAD extends the base with provider-specific fields and nests an OAuth2
 * configuration for federation.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Lockout settings travel as a nested value of an identity source; Enabled switches the
    /// policy, and the three counters are passed along as plain integers.
    /// </summary>
    [RestResource]
    public class AccountLockoutPolicy
    {
        [RestProperty]
        public bool Enabled { get; set; }
        [RestProperty]
        public int ResetInterval { get; set; }
        [RestProperty]
        public int Threshold { get; set; }
        [RestProperty]
        public int Duration { get; set; }
    }

    [RestResource]
    public class PasswordPolicy
    {
        [RestProperty]
        public bool Enabled { get; set; }
        [RestProperty]
        public int MinimalLength { get; set; }
        [RestProperty]
        public int MinimalLetters { get; set; }
        [RestProperty]
        public int MinimalNumbers { get; set; }
        [RestProperty]
        public int MinimalSpecialChars { get; set; }
    }
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.IdentitySource")]
    public class IdentitySource : Entity<Guid>
    {
        [RestProperty]
        public Content Icon { get; set; }
        [RestProperty]
        public AuthenticationMethod[] Methods { get; set; }
        [RestProperty]
        public string Name { get; set; }

        [RestProperty]
        public string DisplayName { get; set; }
        [RestProperty]
        public bool Enabled { get; set; }

        [RestProperty]
        public bool Hidden { get; set; }
        [RestProperty]
        public string Description { get; set; }
        /// <summary>
        /// The protected setter means only this class and its subclasses can assign the type; other
        /// callers can only read it.
        /// </summary>
        [RestProperty]
        public string Type { get;protected set; }

        /// <summary>
        /// Both policies start as new objects, so a freshly built source never holds null here and
        /// callers can set their fields directly.
        /// </summary>
        [RestProperty]
        public AccountLockoutPolicy AccountLockoutPolicy { get; set; } = new AccountLockoutPolicy();

        [RestProperty]
        public PasswordPolicy PasswordPolicy { get; set; } = new PasswordPolicy();

        [RestProperty]
        public Dictionary<string,object> ContactFilters { get; set; }
        /// <summary>
        /// Each child wrapper is constructed on every access from this source's client and path,
        /// and each one adds its own segment; Contacts, for instance, appends "/contacts".
        /// </summary>
        public Users Users => new Users(client, path);
        public Groups Groups => new Groups(client, path);
        public Identities Identities => new Identities(client, path);
        public Contacts Contacts => new Contacts(client, path);
        /// <summary>
        /// Unlike the other wrappers, this one also receives the "/assg" segment as an argument.
        /// </summary>
        public AuthenticatorIdentitySources AuthenticatorIdentitySources => new AuthenticatorIdentitySources(client, path,"/assg");

        public Events AuditingEvents => new Events(client, path, EventKind.Auditing);

        public IdentitySource() { }
        public IdentitySource(Guid id) : base(id) { }

        public IdentitySource Patch(HashSet<string> changes)
        {
            return Patch(this, changes);
        }

        public IdentitySource Patch(IdentitySource data, HashSet<string> changes)
        {
            // The change names are copied to an array and sent with data, marking which properties
            // the request changes; a null set throws.
            return client.Patch(path+"/ids", data, changes.ToArray());
        }

        public Task Synchronize()
        {
            // Invokes the "sync" action and returns the client's result typed as Task, which
            // callers can await.
            return client.Action<Task>(path+"/ids", "sync");
        }
        public void Delete()
        {
            client.Delete(path);
        }
    }

    [RestResource]
    public class IdentitySourceAzureADOAuth2Config
    {
        /// <summary>
        /// Override is the one property here explicitly marked Required = false, so payloads may
        /// leave it out.
        /// </summary>
        [RestProperty(Required =false)]
        public bool Override { get; set; }
        [RestProperty]
        public string ClientID { get; set; }
        [RestProperty]
        public string ClientSecret { get; set; }

        /// <summary>
        /// http://host:port/path
        /// </summary>
        [RestProperty]
        public Uri TokenURI { get; set; }

        /// <summary>
        /// http://host:port/path
        /// </summary>
        [RestProperty]
        public Uri AuthorizationURI { get; set; }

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
    }

    /// <summary>
    /// Adds Azure AD fields on top of the base source; its own ClientId and ClientSecret are kept
    /// apart from the Federation block, which carries separate client credentials and endpoints.
    /// </summary>
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.IdentitySource.AzureAD.Provider")]
    public class IdentitySourceAzureAD : IdentitySource
    {
        [RestProperty]
        public string ClientId { get; set; }
        [RestProperty]
        public string ClientSecret { get; set; }
        [RestProperty]
        public IdentitySourceAzureADUserPhoto Photos { get; set; }
        [RestProperty]
        public IdentitySourceAzureADWriteMode WriteMode { get; set; }
        [RestProperty]
        public bool UseClientIdAsResource { get; set; }

        /// <summary>
        /// http://host:port/path
        /// </summary>
        [RestProperty]
        public Uri TokenUri { get; set; }

        /// <summary>
        /// http://host:port/path
        /// </summary>
        [RestProperty]
        public Uri AuthorizationUri { get; set; }

        /// <summary>
        /// http://host:port/path
        /// </summary>
        [RestProperty]
        public Uri LogoutUri { get; set; }
        [RestProperty]
        public string DomainHint { get; set; }
        [RestProperty]
        public bool Delta { get; set; }
        [RestProperty]
        public bool IncludeNonSecurityGroups { get; set; }
        [RestProperty]
        public IdentitySourceAzureADRedirectUriMethod RedirectUriMethod { get; set; }
        [RestProperty]
        public IdentitySourceAzureADOAuth2Config Federation { get; set; }
        public IdentitySourceAzureAD() { }
        public IdentitySourceAzureAD(Guid id) : base(id) { }
    }
}
