/*
 * Holds four Set cmdlets that change existing server-side objects through partial updates. Each
 * optional parameter setter stores its value and records the matching property name in a
 * per-cmdlet HashSet. PowerShell runs a setter only for a bound parameter, so only the names the
 * caller supplied reach the Patch call, even though the request object holds default values for
 * the rest. SetServer, SetAuthenticatorIdentitySource and SetZoneDomain write into one API object
 * created with the cmdlet, while SetAuthenticator keeps private fields and builds a fresh RADIUS
 * request per input. ProcessRecord then patches every piped object, gated by ShouldProcess, and
 * writes each result.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System.Collections.Generic;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Patches server records; the same request object and property set serve every piped server,
    /// so all of them receive identical changes.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "GaldezoServer", SupportsShouldProcess = true)]
    [OutputType("License")]
    public class SetServer : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.Server[] Server { get; set; }
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get
            {
                return apiObject.Name;
            }
            set
            {
                apiObject.Name = value;
                // This setter runs only when -Name is bound, so the set ends up naming exactly the
                // parameters the caller supplied.
                _patchProperties.Add(nameof(API.Server.V3.Server.Name));
            }
        }
        [Parameter]
        public bool Maintenance
        {
            get
            {
                return apiObject.Maintenance;
            }
            set
            {
                apiObject.Maintenance = value;
                // The name is recorded whenever the setter runs, so -Maintenance $false is still
                // patched even though false is also what an untouched bool holds.
                _patchProperties.Add(nameof(API.Server.V3.Server.Maintenance));
            }
        }
        [Parameter]
        public string Description
        {
            get
            {
                return apiObject.Description;
            }
            set
            {
                apiObject.Description = value;
                _patchProperties.Add(nameof(API.Server.V3.Server.Description));
            }
        }

        /// <summary>
        /// A HashSet, so binding the same property twice adds its name once.
        /// </summary>
        private readonly HashSet<string> _patchProperties = new HashSet<string>();
        /// <summary>
        /// Shared request body: a property whose name never reaches the set keeps whatever the new
        /// Server object was constructed with.
        /// </summary>
        readonly Galdezo.API.Server.V3.Server apiObject = new API.Server.V3.Server();

        protected override void ProcessRecord(GaldezoContext context)
        {
            // The server ID picks the target; the piped object's Name serves only as the
            // ShouldProcess label.
            foreach (var poObject in Server)
                if (ShouldProcess(poObject.Name))
                    WriteObject(context.Root.Servers.Patch(poObject.ID, apiObject, _patchProperties));
        }
    }

    /// <summary>
    /// Here values go into private fields and the request is rebuilt for each input, because the
    /// API object type is chosen from the runtime type of the piped authenticator.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "GaldezoAuthenticator", SupportsShouldProcess = true)]
    [OutputType("Authenticator")]
    public class SetAuthenticator : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.Authenticator[] Authenticator { get; set; }
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                _patchProperties.Add(nameof(API.Server.V3.Authenticator.Name));
            }
        }
        [Parameter]
        [ValidateNotNull]
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
                // Enabled is a plain bool, so -Enabled $false still adds Enabled to the patch set.
                _patchProperties.Add(nameof(API.Server.V3.Authenticator.Enabled));
            }
        }
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Identifier
        {
            get
            {
                return _identifier;
            }
            set
            {
                _identifier = value;
                _patchProperties.Add(nameof(API.Server.V3.Authenticator.Identifier));
            }
        }
        [Parameter]
        [ValidateNotNullOrEmpty]
        public AuthenticatorAuthType AuthType
        {
            get
            {
                return _authType;
            }
            set
            {
                _authType = value;
                _patchProperties.Add(nameof(API.Server.V3.Authenticator.AuthType));
            }
        }
        [Parameter]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
                _patchProperties.Add(nameof(API.Server.V3.Authenticator.Description));
            }
        }
        [Parameter]
        public Types.AuthenticatorRadiusServer[] Servers
        {
            get
            {
                return _servers;
            }
            set
            {
                _servers = value;
                // nameof keeps only the member name, so this records 'Servers' in the same form as
                // the other properties record theirs.
                _patchProperties.Add(nameof(API.Server.V3.AuthenticatorRadius.Servers));
            }
        }

        private string _name;
        private bool _enabled;
        private string _identifier;
        private AuthenticatorAuthType _authType;
        private string _description;
        /// <summary>
        /// These are wrapper objects; they are converted to API RADIUS server objects only when a
        /// request is built in ProcessRecord.
        /// </summary>
        private Types.AuthenticatorRadiusServer[] _servers;
        private readonly HashSet<string> _patchProperties = new HashSet<string>();

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var poObject in Authenticator)
                if (ShouldProcess(poObject.ID.ToString()))
                {
                    API.Server.V3.Authenticator apiObject = null;
                    // Only a RADIUS authenticator gets a request object built in this branch.
                    if (poObject is Types.AuthenticatorRadius)
                    {
                        // Stays null when -Servers was not bound, which matches its absence from
                        // the patch set.
                        API.Server.V3.AuthenticatorRadiusServer[] apiServers = null;
                        if (_servers != null)
                        {
                            // Converted one element at a time through GetData, keeping order; two
                            // wrapper servers give a two-element API array.
                            apiServers = new API.Server.V3.AuthenticatorRadiusServer[_servers.Length];
                            for (int i = 0; i < _servers.Length; i++)
                                apiServers[i] = _servers[i].GetData();
                        }
                        // Every field is copied whether bound or not; the patch set passed below
                        // names which ones were supplied.
                        apiObject = new API.Server.V3.AuthenticatorRadius()
                        {
                            Name = _name,
                            Enabled = _enabled,
                            Identifier = _identifier,
                            AuthType = AuthType,
                            Description = _description,
                            Servers = apiServers
                        };
                    }
                    WriteObject(context.Root.Authenticators.Patch(poObject.ID, apiObject, _patchProperties));
                }
        }
    }

    /// <summary>
    /// Patches identity-source authenticators through each piped object's own data object instead
    /// of through context.Root.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "GaldezoAuthenticatorIdentitySource", SupportsShouldProcess = true)]
    [OutputType("IdentitySourceAuthenticator")]
    public class SetAuthenticatorIdentitySource : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.IdentitySourceAuthenticator[] IdentitySourceAuthenticator { get; set; }
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Suffix
        {
            get
            {
                return apiObject.Suffix;
            }
            set
            {
                apiObject.Suffix = value;
                _patchProperties.Add(nameof(API.Server.V3.IdentitySourceAuthenticator.Suffix));
            }
        }
        [Parameter]
        [ValidateNotNull]
        public string Prefix
        {
            get
            {
                return apiObject.Prefix;
            }
            set
            {
                apiObject.Prefix = value;
                _patchProperties.Add(nameof(API.Server.V3.IdentitySourceAuthenticator.Prefix));
            }
        }

        private readonly HashSet<string> _patchProperties = new HashSet<string>();
        /// <summary>
        /// Shared request body that carries only the Suffix and Prefix changes for every piped
        /// authenticator.
        /// </summary>
        readonly Galdezo.API.Server.V3.IdentitySourceAuthenticator apiObject = new API.Server.V3.IdentitySourceAuthenticator();

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var poObject in IdentitySourceAuthenticator)
                if (ShouldProcess(poObject.IdentitySourceRef.ToString()))
                    WriteObject(poObject.GetData().Patch(apiObject, _patchProperties));
        }
    }

    /// <summary>
    /// Patches zone domains, including certificate and ACME settings, through each domain's data
    /// object; one request body is reused for all inputs.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "GaldezoZoneDomain", SupportsShouldProcess = true)]
    [OutputType("ZoneDomain")]
    public class SetZoneDomain : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.ZoneDomain[] Domain { get; set; }
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get
            {
                return apiObject.Name;
            }
            set
            {
                apiObject.Name = value;
                _patchProperties.Add(nameof(API.Server.V3.ZoneDomain.Name));
            }
        }
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string VirtualHost
        {
            get
            {
                return apiObject.VirtualHost;
            }
            set
            {
                apiObject.VirtualHost = value;
                _patchProperties.Add(nameof(API.Server.V3.ZoneDomain.VirtualHost));
            }
        }
        [Parameter]
        public string Description
        {
            get
            {
                return apiObject.Description;
            }
            set
            {
                apiObject.Description = value;
                _patchProperties.Add(nameof(API.Server.V3.ZoneDomain.Description));
            }
        }
        [Parameter]
        public bool Enabled
        {
            get
            {
                return apiObject.Enabled;
            }
            set
            {
                apiObject.Enabled = value;
                _patchProperties.Add(nameof(API.Server.V3.ZoneDomain.Enabled));
            }
        }
        [Parameter]
        public Types.Certificate Certificate
        {
            get
            {
                // The getter wraps the stored API certificate back into the PowerShell type
                // through fromApi.
                return Types.Certificate.fromApi(apiObject.Certificate);
            }
            set
            {
                // Passing $null stores a null certificate and still records Certificate in the
                // patch set, because the name is added unconditionally.
                apiObject.Certificate = value?.GetData();
                _patchProperties.Add(nameof(API.Server.V3.ZoneDomain.Certificate));
            }
        }
        [Parameter]
        public bool AcmeEnabled
        {
            get
            {
                return apiObject.AcmeEnabled;
            }
            set
            {
                apiObject.AcmeEnabled = value;
                _patchProperties.Add(nameof(API.Server.V3.ZoneDomain.AcmeEnabled));
            }
        }
        [Parameter]
        public AcmeProvider AcmeProvider
        {
            get
            {
                return apiObject.AcmeProvider;
            }
            set
            {
                apiObject.AcmeProvider = value;
                _patchProperties.Add(nameof(API.Server.V3.ZoneDomain.AcmeProvider));
            }
        }
        [Parameter]
        public string[] AcmeContacts
        {
            get
            {
                return apiObject.AcmeContacts;
            }
            set
            {
                apiObject.AcmeContacts = value;
                _patchProperties.Add(nameof(API.Server.V3.ZoneDomain.AcmeContacts));
            }
        }

        private readonly HashSet<string> _patchProperties = new HashSet<string>();
        readonly Galdezo.API.Server.V3.ZoneDomain apiObject = new API.Server.V3.ZoneDomain();

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var poObject in Domain)
                if (ShouldProcess(poObject.Name))
                    WriteObject(poObject.GetData().Patch(apiObject, _patchProperties));
        }
    }
}
