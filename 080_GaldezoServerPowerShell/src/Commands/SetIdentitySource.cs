/*
 * Updates one or more identity sources on the server by sending a partial patch. Each parameter
 * setter stores its value in a backing field and records the property name in ShouldSet, so an
 * omitted parameter can be told apart from one set to its default. ProcessRecord then takes every
 * piped source that passes ShouldProcess and builds a server-side object matching the wrapper's
 * kind: local, Azure AD or LDAP. It fills that object from the backing fields and calls Patch with
 * the target ID, the object and ShouldSet, then writes the result to the pipeline.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using Galdezo.Rest;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// SupportsShouldProcess enables -WhatIf and -Confirm, which take effect through the
    /// ShouldProcess call in ProcessRecord; the declared output type name only informs help and
    /// tooling.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "GaldezoIdentitySource", SupportsShouldProcess = true), OutputType(new string[] { "IdentitySource" })]
    public class SetIdentitySource : BaseCmdlet
    {
        #region Parameters

        // Takes one or more wrapped identity sources by position or from the pipeline, and
        // ProcessRecord loops over the array so each element is patched on its own;
        // ValidateNotNullOrEmpty rejects a null or empty array before processing starts.
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Galdezo.Server.PowerShell.Types.IdentitySource[] IdentitySource { get; set; }

        // Copied into both the Azure AD and the LDAP objects; the local branch ignores it.
        [Parameter()]
        public AuthenticationMethod[] Methods
        {
            get => this._Methods;
            // Every setter in this class stores the value, then records the property name in
            // ShouldSet; PowerShell only invokes a setter for a parameter the caller binds, so the
            // set ends up holding the names of the bound parameters.
            set
            {
                this._Methods = value;
                // nameof yields "Methods" even when a caller reaches a property through an alias,
                // so the names in ShouldSet never depend on how the parameter was spelled on the
                // command line.
                this.ShouldSet.Add(nameof(this.Methods));
            }
        }

        /// <summary>
        /// Gets or sets the display name for this source
        /// </summary>
        [Parameter()]
        public string DisplayName
        {
            get => this._DisplayName;
            set
            {
                this._DisplayName = value;
                this.ShouldSet.Add(nameof(this.DisplayName));
            }
        }

        /// <summary>
        /// Gets or sets a value determining whether this source is enabled or disabled.
        /// </summary>
        [Parameter()]
        public bool Enabled
        {
            get => this._Enabled;
            set
            {
                // Enabled is a plain bool rather than a switch, so the caller writes -Enabled
                // $true or -Enabled $false; because the field is also false when the parameter is
                // not bound, only ShouldSet separates an omitted -Enabled from an explicit $false.
                this._Enabled = value;
                this.ShouldSet.Add(nameof(this.Enabled));
            }
        }

        /// <summary>
        /// Gets or sets a value determining whether this source will be hidden during authentication.
        /// </summary>
        [Parameter]
        public bool Hidden
        {
            get => this._Hidden;
            set
            {
                // Hidden is the one value copied in all three branches of ProcessRecord, including
                // the local source.
                this._Hidden = value;
                this.ShouldSet.Add(nameof(this.Hidden));
            }
        }

        /// <summary>
        /// Gets or sets a description for this source
        /// </summary>
        [Parameter()]
        public string Description
        {
            get => this._Description;
            set
            {
                this._Description = value;
                this.ShouldSet.Add(nameof(this.Description));
            }
        }

        /// <summary>
        /// Gets or sets the contact filters to display in assistant for this corporate directory.
        /// </summary>
        [Parameter()]
        public Dictionary<string, object> ContactFilters
        {
            get => this._ContactFilters;
            set
            {
                // Read only by the Azure AD and LDAP branches.
                this._ContactFilters = value;
                this.ShouldSet.Add(nameof(this.ContactFilters));
            }
        }
        #endregion

        #region LDAP

        // Parameters in this region feed only the LDAP branch of ProcessRecord, except Delta,
        // which the Azure AD branch reads too.
        [Parameter()]
        public IdentitySourceLdapUserPhoto LDAPPhotos
        {
            get => this._LDAPPhotos;
            set
            {
                this._LDAPPhotos = value;
                this.ShouldSet.Add(nameof(this.LDAPPhotos));
            }
        }
        // The alias lets callers write -LDAPModifications; it binds to this property, so ShouldSet
        // still records "LDAPWriteMode", and the value ends up in the LDAP object's WriteMode.
        [Parameter(), Alias(new string[] { "LDAPModifications" })]
        public IdentitySourceLdapWriteMode LDAPWriteMode
        {
            get => this._LDAPWriteMode;
            set
            {
                this._LDAPWriteMode = value;
                this.ShouldSet.Add(nameof(this.LDAPWriteMode));
            }
        }

        [Parameter()]
        public string Username
        {
            get => this._Username;
            set
            {
                this._Username = value;
                this.ShouldSet.Add(nameof(this.Username));
            }
        }

        [Parameter()]
        public string Password
        {
            get => this._Password;
            set
            {
                // Placed as given into the LDAP object's Password property.
                this._Password = value;
                this.ShouldSet.Add(nameof(this.Password));
            }
        }

        // Converted with ReleaseSerializationObject only when a value was supplied; otherwise the
        // LDAP object's Federation stays null.
        [Parameter()]
        public Types.IdentitySourceLdapOAuth2Config LDAPFederation
        {
            get => this._LDAPFederation;
            set
            {
                this._LDAPFederation = value;
                this.ShouldSet.Add(nameof(this.LDAPFederation));
            }
        }

        // Although it sits in the LDAP region, only the Azure AD branch reads it, using the same
        // null-conditional conversion.
        [Parameter()]
        public Types.IdentitySourceAzureADOAuth2Config AzureADFederation
        {
            get => this._AzureADFederation;
            set
            {
                this._AzureADFederation = value;
                this.ShouldSet.Add(nameof(this.AzureADFederation));
            }
        }

        // ProcessRecord converts these wrappers one by one; when the parameter is absent, the LDAP
        // object receives an empty array rather than null.
        [Parameter()]
        public Types.IdentitySourceLdapServer[] Servers
        {
            get => this._Servers;
            set
            {
                this._Servers = value;
                this.ShouldSet.Add(nameof(this.Servers));
            }
        }

        // Handled like Servers: converted per element, with an absent value giving an empty array.
        [Parameter()]
        public Types.IdentitySourceLdapContext[] Contexts
        {
            get => this._Contexts;
            set
            {
                this._Contexts = value;
                this.ShouldSet.Add(nameof(this.Contexts));
            }
        }

        [Parameter()]
        public IdentitySourceLdapServerDiscovery ServerDiscovery
        {
            get => this._ServerDiscovery;
            set
            {
                this._ServerDiscovery = value;
                this.ShouldSet.Add(nameof(this.ServerDiscovery));
            }
        }

        // Callers may also write -DomainName; the value goes to the LDAP object's Domain.
        [Parameter(), Alias(new string[] { "DomainName" })]
        public string Domain
        {
            get => this._Domain;
            set
            {
                this._Domain = value;
                this.ShouldSet.Add(nameof(this.Domain));
            }
        }

        [Parameter(), Alias(new string[] { "SecureConnectivity" })]
        public bool Secure
        {
            get => this._Secure;
            set
            {
                // Read only by the LDAP branch.
                this._Secure = value;
                this.ShouldSet.Add(nameof(this.Secure));
            }
        }

        // Copied into both the Azure AD and the LDAP objects.
        [Parameter(), Alias(new string[] { "DeltaSynchronization" })]
        public bool Delta
        {
            get => this._Delta;
            set
            {
                this._Delta = value;
                this.ShouldSet.Add(nameof(this.Delta));
            }
        }
        #endregion

        #region Azure

        // Parameters in this region are read only by the Azure AD branch of ProcessRecord;
        // -ApplicationId binds here as an alias.
        [Parameter(), Alias(new string[] { "ApplicationId" })]
        public string ClientId
        {
            get => this._ClientId;
            set
            {
                this._ClientId = value;
                this.ShouldSet.Add(nameof(this.ClientId));
            }
        }

        [Parameter()]
        public string ClientSecret
        {
            get => this._ClientSecret;
            set
            {
                this._ClientSecret = value;
                this.ShouldSet.Add(nameof(this.ClientSecret));
            }
        }

        // The alias -AzureModifications binds here, and the value lands in the Azure AD object's
        // WriteMode.
        [Parameter(), Alias(new string[] { "AzureModifications" })]
        public IdentitySourceAzureADWriteMode AzureWriteMode
        {
            get => this._AzureWriteMode;
            set
            {
                this._AzureWriteMode = value;
                this.ShouldSet.Add(nameof(this.AzureWriteMode));
            }
        }

        [Parameter()]
        public IdentitySourceAzureADUserPhoto AzurePhotos
        {
            get => this._AzurePhotos;
            set
            {
                this._AzurePhotos = value;
                this.ShouldSet.Add(nameof(this.AzurePhotos));
            }
        }

        [Parameter(), Alias(new string[] { "ApplicationIdAsResource" })]
        public bool UseClientIdAsResource
        {
            get => this._UseClientIdAsResource;
            set
            {
                this._UseClientIdAsResource = value;
                this.ShouldSet.Add(nameof(this.UseClientIdAsResource));
            }
        }

        // PowerShell converts the argument to System.Uri during binding, so text that cannot be
        // parsed as a URI fails before ProcessRecord runs; the same holds for AuthorizationUri and
        // LogoutUri.
        [Parameter()]
        public Uri TokenUri
        {
            get => this._TokenUri;
            set
            {
                this._TokenUri = value;
                this.ShouldSet.Add(nameof(this.TokenUri));
            }
        }

        [Parameter()]
        public Uri AuthorizationUri
        {
            get => this._AuthorizationUri;
            set
            {
                this._AuthorizationUri = value;
                this.ShouldSet.Add(nameof(this.AuthorizationUri));
            }
        }

        [Parameter()]
        public Uri LogoutUri
        {
            get => this._LogoutUri;
            set
            {
                this._LogoutUri = value;
                this.ShouldSet.Add(nameof(this.LogoutUri));
            }
        }

        [Parameter()]
        public string DomainHint
        {
            get => this._DomainHint;
            set
            {
                this._DomainHint = value;
                this.ShouldSet.Add(nameof(this.DomainHint));
            }
        }

        [Parameter()]
        public bool IncludeNonSecurityGroups 
        { 
            get => this._IncludeNonSecurityGroups;
            set
            {
                this._IncludeNonSecurityGroups = value;
                this.ShouldSet.Add(nameof(this.IncludeNonSecurityGroups));
            }
        }

        // Its value lives in the redirectUriMethod field declared with the other backing fields.
        [Parameter()]
        public IdentitySourceAzureADRedirectUriMethod RedirectUriMethod
        {
            get => this.redirectUriMethod;
            set
            {
                this.redirectUriMethod = value;
                this.ShouldSet.Add(nameof(this.RedirectUriMethod));
            }
        }
        #endregion

        // Overrides the BaseCmdlet hook that receives a GaldezoContext;
        // context.Root.IdentitySources is the endpoint used for every patch.
        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var target in this.IdentitySource)
            {
                // Under -WhatIf, or when the user declines a -Confirm prompt, this returns false
                // and the source is neither patched nor written out; the prompt names the source
                // by its ID.
                if (this.ShouldProcess(target.ID.ToString()))
                {
                    // Assigned by the case below that matches the wrapper's type.
                    API.Server.V3.IdentitySource source = null;

                    // The API type is chosen from the runtime type of the piped wrapper, so the
                    // object sent has the same kind as the source being patched.
                    switch (target)
                    {
                        // For a local source only Hidden is copied; other supplied values are not
                        // placed in this object.
                        case Types.IdentitySourceLocal _:
                            source = new API.Server.V3.IdentitySourceLocal()
                            {
                                Hidden = this._Hidden,
                            };
                            break;
                        // All listed fields are copied whether or not they were supplied, so unset
                        // ones carry their defaults (null, false or the enum default); ShouldSet
                        // travels to Patch with the object so the supplied names accompany it.
                        case Types.IdentitySourceAzureAD _:
                            source = new API.Server.V3.IdentitySourceAzureAD()
                            {
                                Methods = this._Methods,
                                DisplayName = this._DisplayName,
                                Enabled = this._Enabled,
                                Hidden = this._Hidden,
                                Description = this._Description,
                                ContactFilters = this._ContactFilters,
                                ClientId = this._ClientId,
                                ClientSecret = this._ClientSecret,
                                Photos = this._AzurePhotos,
                                WriteMode = this._AzureWriteMode,
                                UseClientIdAsResource = this._UseClientIdAsResource,
                                TokenUri = this._TokenUri,
                                AuthorizationUri = this._AuthorizationUri,
                                LogoutUri = this._LogoutUri,
                                DomainHint = this._DomainHint,
                                Delta = this._Delta,
                                IncludeNonSecurityGroups=this._IncludeNonSecurityGroups,
                                RedirectUriMethod=this.redirectUriMethod,
                                Federation = this._AzureADFederation?.ReleaseSerializationObject(),
                            };
                            break;
                        case Types.IdentitySourceLdap _:
                            // Counts the supplied servers, treating null as zero. Example: with
                            // two wrappers in -Servers, servers is 2, servert gets two slots and
                            // the loop fills indexes 0 and 1 with their API forms; without
                            // -Servers, servert is an empty array.
                            var servers = this._Servers != null ? this._Servers.Length : 0;
                            var servert = new API.Server.V3.IdentitySourceLdapServer[servers];
                            for (int i = 0; i < servers; i++)
                            {
                                servert[i] = this._Servers[i].ReleaseSerializationObject();
                            }
                            // Same scheme for contexts: null counts as zero and gives an empty
                            // contextt array.
                            var contexts = this._Contexts != null ? this._Contexts.Length : 0;
                            var contextt = new API.Server.V3.IdentitySourceLdapContext[contexts];

                            for (int i = 0; i < contexts; i++)
                            {
                                contextt[i] = this._Contexts[i].ReleaseSerializationObject();
                            }
                            // As in the Azure AD branch, every field is filled from the backing
                            // fields, with the converted arrays and the optional federation object
                            // added.
                            source = new API.Server.V3.IdentitySourceLdap()
                            {
                                Methods = this._Methods,
                                DisplayName = this._DisplayName,
                                Enabled = this._Enabled,
                                Hidden = this._Hidden,
                                Description = this._Description,
                                ContactFilters = this._ContactFilters,
                                Photos = this._LDAPPhotos,
                                WriteMode = this._LDAPWriteMode,
                                Username = this._Username,
                                Password = this._Password,
                                Federation = this._LDAPFederation?.ReleaseSerializationObject(),
                                Servers = servert,
                                Contexts = contextt,
                                ServerDiscovery = this._ServerDiscovery,
                                Domain = this._Domain,
                                Delta = this._Delta,
                                Secure = this._Secure
                            };
                            break;
                    }
                    // Patch receives the wrapper's ID, the built object and the supplied parameter
                    // names, and its return value is written out, so there is one output per
                    // processed target; ShouldSet is one instance for the whole command, so every
                    // target is patched with the same parameters.
                    this.WriteObject(context.Root.IdentitySources.Patch(target.ID, source, this.ShouldSet));
                }
            }
        }

        #region Backing field
        /// <summary>
        /// The set of parameters that have been explicitly set
        /// </summary>
        private readonly HashSet<String> ShouldSet = new HashSet<string>();
        /// <summary>
        /// Backing field for <see cref="Hidden"/>
        /// </summary>
        private bool _Hidden;


        // Backing field for Methods; it has no initialiser, so it is null when -Methods is not
        // given.
        private AuthenticationMethod[] _Methods;

        /// <summary>
        /// Backing field for <see cref="DisplayName"/>
        /// </summary>
        private string _DisplayName;

        /// <summary>
        /// Backing field for <see cref="Enabled"/>
        /// </summary>
        private bool _Enabled;

        /// <summary>
        /// Backing field for <see cref="Description"/>
        /// </summary>
        private string _Description;

        /// <summary>
        /// Backing field for <see cref="ContactFilters"/>
        /// </summary>
        private Dictionary<string, object> _ContactFilters;

        /// <summary>
        /// Backing field for <see cref="LDAPPhotos"/>
        /// </summary>
        private IdentitySourceLdapUserPhoto _LDAPPhotos;

        /// <summary>
        /// Backing field for <see cref="LDAPWriteMode"/>
        /// </summary>
        private IdentitySourceLdapWriteMode _LDAPWriteMode;


        /// <summary>
        /// Backing field for <see cref="Username"/>
        /// </summary>
        private string _Username;

        /// <summary>
        /// Backing field for <see cref="Password"/>
        /// </summary>
        private string _Password;

        /// <summary>
        /// Backing field for <see cref="LDAPFederation"/>
        /// </summary>
        private Types.IdentitySourceLdapOAuth2Config _LDAPFederation;

        /// <summary>
        /// Backing field for <see cref="AzureADFederation"/>
        /// </summary>
        private Types.IdentitySourceAzureADOAuth2Config _AzureADFederation;

        /// <summary>
        /// Backing field for <see cref="Servers"/>
        /// </summary>
        private Types.IdentitySourceLdapServer[] _Servers;

        /// <summary>
        /// Backing field for <see cref="Contexts"/>
        /// </summary>
        private Types.IdentitySourceLdapContext[] _Contexts;

        /// <summary>
        /// Backing field for <see cref="ServerDiscovery"/>
        /// </summary>
        private IdentitySourceLdapServerDiscovery _ServerDiscovery;

        /// <summary>
        /// Backing field for <see cref="Domain"/>
        /// </summary>
        private string _Domain;

        /// <summary>
        /// Backing field for <see cref="Secure"/>
        /// </summary>
        private bool _Secure;

        /// <summary>
        /// Backing field for <see cref="Delta"/>
        /// </summary>
        private bool _Delta;

        /// <summary>
        /// Backing field for <see cref="ClientId"/>
        /// </summary>
        private string _ClientId;

        /// <summary>
        /// Backing field for <see cref="ClientSecret"/>
        /// </summary>
        private string _ClientSecret;

        /// <summary>
        /// Backing field for <see cref="AzureWriteMode"/>
        /// </summary>
        private IdentitySourceAzureADWriteMode _AzureWriteMode;

        /// <summary>
        /// Backing field for <see cref="AzurePhotos"/>
        /// </summary>
        private IdentitySourceAzureADUserPhoto _AzurePhotos;

        /// <summary>
        /// Backing field for <see cref="UseClientIdAsResource"/>
        /// </summary>
        private bool _UseClientIdAsResource;

        /// <summary>
        /// Backing field for <see cref="TokenUri"/>
        /// </summary>
        private Uri _TokenUri;

        /// <summary>
        /// Backing field for <see cref="AuthorizationUri"/>
        /// </summary>
        private Uri _AuthorizationUri;

        /// <summary>
        /// Backing field for <see cref="LogoutUri"/>
        /// </summary>
        private Uri _LogoutUri;

        /// <summary>
        /// Backing field for <see cref="DomainHint"/>
        /// </summary>
        private string _DomainHint;

        /// <summary>
        /// Backing field for <see cref="IncludeNonSecurityGroups"/>
        /// </summary>
        private bool _IncludeNonSecurityGroups;


        /// <summary>
        /// Backing field for <see cref="RedirectUriMethod"/>
        /// </summary>
        public IdentitySourceAzureADRedirectUriMethod redirectUriMethod;
        #endregion
    }
}
