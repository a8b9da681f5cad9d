/*
 * Creates an identity source on the server, backed either by an LDAP directory or by Azure AD,
 * from cmdlet parameters. Parameters are split into an LDAP and an AzureAD parameter set, and the
 * common ones are declared in both. The Type value, not the bound set, decides which API object
 * ProcessRecord builds. LDAP servers, contexts and federation settings, and the Azure federation
 * setting, arrive as PowerShell wrapper types and are converted to their API types before the
 * request is built. After ShouldProcess agrees, the built object goes to the server's create call
 * and the server's result is written to the pipeline.
 */
using Galdezo.API.Server.V3;
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoIdentitySource", SupportsShouldProcess = true)]
    [OutputType(new string[] { "IdentitySource" })]
    public class NewIdentitySource : BaseCmdlet
    {
        // ValidateSet compares without regard to case by default, so values such as LDAP or
        // AzureAD pass here. ProcessRecord lowers them before its switch.
        [Parameter(ParameterSetName = "AzureAD", Mandatory = true)]
        [Parameter(ParameterSetName = "LDAP", Mandatory = true)]
        [ValidateSet("ldap", "azuread")]
        [ValidateNotNullOrEmpty()]
        public string Type { get; set; } = null;

        // Methods is mandatory in both sets and is passed through unchanged to the API object.
        // ValidateNotNullOrEmpty rejects an empty array.
        [Parameter(ParameterSetName = "AzureAD", Mandatory = true)]
        [Parameter(ParameterSetName = "LDAP", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public AuthenticationMethod[] Methods { get; set; } = null;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = true)]
        [Parameter(ParameterSetName = "LDAP", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Name { get; set; } = null;

        // DisplayName and Description default to an empty string rather than null, so the request
        // carries a string for each even when the caller omits them.
        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        public string DisplayName { get; set; } = string.Empty;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        public bool Enabled { get; set; } = true;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        public bool Hidden { get; set; } = false;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        public string Description { get; set; } = string.Empty;

        // Each cmdlet instance gets its own new empty dictionary, so omitting ContactFilters sends
        // an empty filter set rather than null. The same dictionary object is then assigned to the
        // API object.
        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        public Dictionary<string, object> ContactFilters { get; set; } = new Dictionary<string, object>();

        // IdFormat, LDAPPhotos, LDAPWriteMode and Schema are enum values copied as-is into the
        // LDAP request's IdFormat, Photos, WriteMode and Schema properties.
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        [Alias("IdAttribute")]
        public IdentitySourceLdapIDProperty IdFormat { get; set; } = IdentitySourceLdapIDProperty.ID;

        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        public IdentitySourceLdapUserPhoto LDAPPhotos { get; set; } = IdentitySourceLdapUserPhoto.Disabled;

        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        [Alias("LDAPModifications")]
        public IdentitySourceLdapWriteMode LDAPWriteMode { get; set; } = IdentitySourceLdapWriteMode.Disabled;

        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        public IdentitySourceLdapSchemaType Schema { get; set; } = IdentitySourceLdapSchemaType.ActiveDirectory;

        // Username and Password are required only in the LDAP set and are copied into the request
        // as plain strings.
        [Parameter(ParameterSetName = "LDAP", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Username { get; set; } = null;

        [Parameter(ParameterSetName = "LDAP", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Password { get; set; } = null;

        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public Galdezo.Server.PowerShell.Types.IdentitySourceLdapOAuth2Config LDAPFederation { get; set; } = null;

        // Servers and Contexts default to empty arrays, so the conversion loops in ProcessRecord
        // run zero times when these parameters are omitted. ValidateNotNullOrEmpty rejects an
        // empty array passed explicitly, so the default is the only way an empty list reaches the
        // request.
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public Galdezo.Server.PowerShell.Types.IdentitySourceLdapServer[] Servers { get; set; } = new Galdezo.Server.PowerShell.Types.IdentitySourceLdapServer[] { };

        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public Galdezo.Server.PowerShell.Types.IdentitySourceLdapContext[] Contexts { get; set; } = new Galdezo.Server.PowerShell.Types.IdentitySourceLdapContext[] { };

        // ServerDiscovery is copied into the LDAP request alongside Domain, which stays null
        // unless the caller gives it.
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        public IdentitySourceLdapServerDiscovery ServerDiscovery { get; set; } = IdentitySourceLdapServerDiscovery.AutomaticDNS;

        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        [Alias("DomainName")]
        [ValidateNotNullOrEmpty()]
        public string Domain { get; set; } = null;

        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        [Alias("SecureConnectivity")]
        [ValidateNotNullOrEmpty()]
        public bool Secure { get; set; } = false;

        // Unlike the other connection options, Delta is declared in both sets. It is copied into
        // whichever request type Type selects.
        [Parameter(ParameterSetName = "LDAP", Mandatory = false)]
        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [Alias("DeltaSynchronization")]
        [ValidateNotNullOrEmpty()]
        public bool Delta { get; set; } = false;

        // This parameter is optional. ProcessRecord converts it only when it is bound and
        // otherwise leaves the request's Federation null.
        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public Galdezo.Server.PowerShell.Types.IdentitySourceAzureADOAuth2Config AzureADFederation { get; set; } = null;

        // ClientID is mapped to the request's ClientId property. It and ClientSecret are both
        // required in the AzureAD set.
        [Parameter(ParameterSetName = "AzureAD", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        [Alias("ApplicationID")]
        public string ClientID { get; set; } = null;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string ClientSecret { get; set; } = null;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public IdentitySourceAzureADUserPhoto AzurePhotos { get; set; } = IdentitySourceAzureADUserPhoto.Disabled;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [Alias("AzureModifications")]
        [ValidateNotNullOrEmpty()]
        public IdentitySourceAzureADWriteMode AzureWriteMode { get; set; } = IdentitySourceAzureADWriteMode.Disabled;

        // AzurePhotos, AzureWriteMode and this flag map to the Azure request's Photos, WriteMode
        // and UseClientIdAsResource properties.
        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [Alias("ApplicationIdAsResource")]
        [ValidateNotNullOrEmpty()]
        public bool UseClientIdAsResource { get; set; } = false;

        // TokenUri, AuthorizationUri and LogoutUri are all mandatory in the AzureAD set and are
        // copied into the request as Uri objects.
        [Parameter(ParameterSetName = "AzureAD", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public Uri TokenUri { get; set; } = null;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public Uri AuthorizationUri { get; set; } = null;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public Uri LogoutUri { get; set; } = null;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string DomainHint { get; set; } = null;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public bool IncludeNonSecurityGroups { get; set; } = false;

        [Parameter(ParameterSetName = "AzureAD", Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public IdentitySourceAzureADRedirectUriMethod RedirectUriMethod { get; set; } = IdentitySourceAzureADRedirectUriMethod.OAuth2;

        protected override void ProcessRecord(GaldezoContext context)
        {
            // ShouldProcess uses Name as the target. Under -WhatIf, or after a declined -Confirm,
            // nothing is converted or sent.
            if (ShouldProcess(Name))
            {
                IdentitySource identitySource = null;

                // Lowering the value lets it match the lowercase case labels whatever casing the
                // caller typed; for example, AzureAD becomes azuread.
                switch (Type.ToLowerInvariant())
                {
                    case "azuread":
                        // The federation wrapper is converted only when present because the
                        // setting is optional. Without it the request gets a null Federation.
                        IdentitySourceAzureADOAuth2Config config = null;
                        if (AzureADFederation != null)
                        {
                            config = AzureADFederation.ReleaseSerializationObject();
                        }

                        // Every field here is copied straight from a bound property except
                        // Federation, which is the one value that needed conversion.
                        identitySource = new IdentitySourceAzureAD()
                        {
                            Methods = Methods,
                            Name = Name,
                            DisplayName = DisplayName,
                            Enabled = Enabled,
                            Hidden = Hidden,
                            Description = Description,
                            ContactFilters = ContactFilters,
                            ClientId = ClientID,
                            ClientSecret = ClientSecret,
                            Photos = AzurePhotos,
                            WriteMode = AzureWriteMode,
                            UseClientIdAsResource = UseClientIdAsResource,
                            TokenUri = TokenUri,
                            AuthorizationUri = AuthorizationUri,
                            LogoutUri = LogoutUri,
                            DomainHint = DomainHint,
                            Delta = Delta,
                            IncludeNonSecurityGroups = IncludeNonSecurityGroups,
                            RedirectUriMethod = RedirectUriMethod,
                            Federation = config
                        };
                        break;
                    case "ldap":
                        // Each wrapper server is converted to its API type and stored in an array
                        // of the same length, in the caller's order. For example, two servers give
                        // a two-element array whose index 0 comes from the first server.
                        IdentitySourceLdapServer[] servers = new IdentitySourceLdapServer[Servers.Length];
                        for(int i = 0; i < Servers.Length; i++)
                        {
                            servers[i] = Servers[i].ReleaseSerializationObject();
                        }

                        // Contexts are converted the same way, one element at a time and in the
                        // caller's order.
                        Galdezo.API.Server.V3.IdentitySourceLdapContext[] contexts = new Galdezo.API.Server.V3.IdentitySourceLdapContext[Contexts.Length];
                        for(int i = 0; i < Contexts.Length; i++)
                        {
                            contexts[i] = Contexts[i].ReleaseSerializationObject();
                        }

                        // The optional LDAP federation setting is converted only when bound,
                        // leaving Federation null otherwise.
                        IdentitySourceLdapOAuth2Config Config = null;
                        if(LDAPFederation != null)
                        {
                            Config = LDAPFederation.ReleaseSerializationObject();
                        }

                        // The LDAP request combines the common fields, the converted servers,
                        // contexts and federation, and the remaining LDAP options copied directly.
                        identitySource = new IdentitySourceLdap()
                        {
                            Methods = Methods,
                            Name = Name,
                            DisplayName = DisplayName,
                            Enabled = Enabled,
                            Hidden = Hidden,
                            Description = Description,
                            ContactFilters = ContactFilters,
                            IdFormat = IdFormat,
                            Photos = LDAPPhotos,
                            WriteMode = LDAPWriteMode,
                            Schema = Schema,
                            Username = Username,
                            Password = Password,
                            Federation = Config,
                            Servers = servers,
                            Contexts = contexts,
                            ServerDiscovery = ServerDiscovery,
                            Domain = Domain,
                            Delta = Delta,
                            Secure = Secure
                        };
                        break;
                }

                // The object the switch built is sent to the server's identity source collection,
                // and the created source it returns is written to the pipeline.
                WriteObject(context.Root.IdentitySources.Create(identitySource));
            }
        }
    }
}
