/*
 * Business-layer zone entity that wraps a DAL.Zone row and keeps its other options in a Config
 * object, which is stored as JSON in the row's Settings text. When a stored row is loaded, Config
 * is deserialized, Initialize binds the zone's collections, keychain and license, and the HSTS,
 * CSP and Report-To header strings are precomputed. The setters of the related REST properties
 * rebuild those strings. InternalCommit checks permissions, creates the encrypted keychain secret
 * if it is missing, and calls Flush to write Config back into Settings before adding or modifying
 * the row. The license, ACME, primary-zone and admin-recovery operations each check a permission
 * action before calling the DAL or scheduling a task, and the JWE/JWS helpers use the zone
 * keychain key.
 */
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using Galdezo.Server.BLL.TaskHandlers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Identified by a Guid and backed by the DAL.Zone held in data. A zone built with the
    /// parameterless constructor has no collections, keychain or license until InternalCommit adds
    /// it.
    /// </summary>
    public class Zone : Entity<Guid, DAL.Zone>
    {
        // ReSharper disable InconsistentNaming
        internal Config config = new Config();

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class AcmeConfig
        {
            public bool enabled = false;
            public AcmeProvider provider;
            public Uri accountUrl;
            public Guid? certificate;
            public string[] contacts;
            /// <summary>
            /// Starts true and is raised again by the AcmeContacts setter whenever the list
            /// changes; nothing in this class clears it.
            /// </summary>
            public bool contactsChanged = true;
            /// <summary>
            /// ID of the last scheduled order task. AcmeCurrentOrder treats that task as current
            /// only while it has not ended, and AcmeOrder returns it in any state.
            /// </summary>
            public Guid? orderTaskId;
            /// <summary>
            /// Read by AcmeAuthorizationChallenges, which yields their challenges filtered by type.
            /// </summary>
            public Acme.AcmeAuthorization[] orderAuthorizations;

            public enum AcmeProvider
            {
                LetsEncrypt
            }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class BillableIdentity
        {
            [JsonProperty]
            public string id;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class BillablePermission
        {
            [JsonProperty]
            public BillableIdentity identity;

            [JsonProperty]
            public int users = 0;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class BillableInfo
        {
            public int users = 0;
            public int devices = 0;
            public int localUsers = 0;
            public DateTime? refreshedAt = null;

            /// <summary>
            /// Serialized under the short key "p" instead of the field name, so stored settings
            /// carry that key.
            /// </summary>
            [JsonProperty(Name = "p")]
            public List<BillablePermission> permissions = new List<BillablePermission>();
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class Config
        {
            public bool hstsEnabled = false;
            /// <summary>
            /// Counted in days. DetermineHstsHeaderValue multiplies it by 86400 to get max-age in
            /// seconds.
            /// </summary>
            public int hstsMaxAge = 365;
            public bool hstsPreload = false;
            public bool hstsIncludeSubDomains = false;
            public bool cspEnforce = true;
            public bool cspReporting = false;
            public Uri cspReportingUrl;
            public bool cspForceSecure = false;
            public List<string> cspFrameSites = new List<string>();
            public bool corsAuthEnabled = true;
            public List<string> corsAuthSites = new List<string>();
            public AcmeConfig acme = new AcmeConfig();
            public BillableInfo billable = new BillableInfo();
            /// <summary>
            /// Base64 form of the zone private key, generated the first time KeyPair is read.
            /// </summary>
            public string keyPair;
        }
        // ReSharper restore InconsistentNaming


        // Public fields
        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Name
        {
            set => data.Name = value;
            get => data.Name;
        }

        [RestProperty]
        public bool Enabled
        {
            set => data.Enabled = value;
            get => data.Enabled;
        }

        /// <summary>
        /// Read-only here; SetPrimary changes it through a DAL call instead of through this row.
        /// </summary>
        [RestProperty]
        public bool Primary => data.Primary;

        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string VirtualHost
        {
            // Stored in lowercase, so "Portal.Test" is saved as "portal.test". A null value throws
            // NullReferenceException from ToLower.
            set => data.VirtualHost = value.ToLower();
            get => data.VirtualHost;
        }

        [RestProperty(Searchable = true)]
        public string Description
        {
            set => data.Description = value;
            get => data.Description;
        }

        [RestProperty]
        public bool AcmeEnabled
        {
            // Only flips the flag. AcmeNewOrder, AcmeCurrentOrder and AcmeAuthorizationChallenges
            // check it before they work with orders.
            set => config.acme.enabled = value;
            get => config.acme.enabled;
        }

        [RestProperty]
        public AcmeConfig.AcmeProvider AcmeProvider
        {
            set
            {
                // Changing the provider clears the stored account URL and certificate ID.
                // Assigning the current provider again keeps both.
                if (config.acme.provider != value)
                {
                    config.acme.provider = value;
                    config.acme.accountUrl = null;
                    config.acme.certificate = null;
                }
            }

            get => config.acme.provider;
        }

        [RestProperty]
        public string[] AcmeContacts
        {
            set
            {
                // Null is stored as an empty array. contactsChanged is raised only when no list
                // was stored yet or the new one differs element by element in order, so assigning
                // the same contacts again leaves the flag as it was.
                var cs = value ?? new string[] { };

                if (config.acme.contacts == null || !cs.SequenceEqual(config.acme.contacts))
                {
                    config.acme.contacts = cs;
                    config.acme.contactsChanged = true;
                }
            }

            get => config.acme.contacts;
        }

        [RestProperty]
        public Certificate Certificate
        {
            // Resolves the stored ID to a Certificate in the current environment; null when no ID
            // is stored.
            get => data.Certificate == null ? null : Certificates.Get(EnvironmentContext.Current, data.Certificate.Value, CacheBehavior.Default);
            set
            {
                // A certificate without a private key is rejected with ArgumentException. Null is
                // accepted and clears the reference.
                if (value != null && !value.HasPrivateKey)
                {
                    throw new ArgumentException(nameof(Certificate), nameof(Certificate.HasPrivateKey));
                }

                data.Certificate = value?.ID;
            }
        }

        [RestProperty]
        public EntityRef CertificateRef => data.Certificate == null ? null : Galdezo.Server.BLL.CertificateRef.Get(EnvironmentContext.System, data.Certificate.Value, CacheBehavior.Default);

        [RestProperty]
        public bool HstsEnabled
        {
            // Each of the four HSTS setters stores its value and then rebuilds HstsValue, so the
            // header string always follows the latest combination of options.
            set
            {
                config.hstsEnabled = value;
                DetermineHstsHeaderValue();
            }
            get => config.hstsEnabled;
        }

        [RestProperty]
        public int HstsMaxAge
        {
            set
            {
                config.hstsMaxAge = value;
                DetermineHstsHeaderValue();
            }
            get => config.hstsMaxAge;
        }

        [RestProperty]
        public bool HstsPreload
        {
            set
            {
                config.hstsPreload = value;
                DetermineHstsHeaderValue();
            }
            get => config.hstsPreload;
        }

        [RestProperty]
        public bool HstsIncludeSubDomains
        {
            set
            {
                config.hstsIncludeSubDomains = value;
                DetermineHstsHeaderValue();
            }
            get => config.hstsIncludeSubDomains;
        }

        /// <summary>
        /// Null when HSTS is disabled; otherwise the full Strict-Transport-Security value.
        /// </summary>
        public string HstsValue { private set; get; }

        private void DetermineHstsHeaderValue()
        {

            // Reads the options through their properties, so config has to be loaded before this
            // runs.
            if (!HstsEnabled)
            {
                HstsValue = null;
                return;
            }

            // Converts days to seconds: the default of 365 gives "max-age=31536000". The int
            // product stays in range only up to 24855 days.
            int seconds = HstsMaxAge * 60 * 60 * 24;
            HstsValue = "max-age=" + seconds;

            // With both flags on, 365 days gives "max-age=31536000; preload; includeSubDomains";
            // the directives are always appended in that order.
            if (HstsPreload)
            {
                HstsValue += "; preload";
            }

            if (HstsIncludeSubDomains)
            {
                HstsValue += "; includeSubDomains";
            }
        }

        [RestProperty]
        public bool CspEnforce
        {
            set
            {
                // Enforcement only changes whether the CSP strings are built, so only they are
                // rebuilt here.
                config.cspEnforce = value;
                DetermineCspHeaderValue();
            }
            get => config.cspEnforce;
        }

        [RestProperty]
        public bool CspReporting
        {
            set
            {
                // Reporting settings feed both the report directives in CspValue and the Report-To
                // JSON, so both are rebuilt, CSP first.
                config.cspReporting = value;
                DetermineCspHeaderValue();
                DetermineReportingToHeaderValue();
            }
            get => config.cspReporting;
        }

        [RestProperty]
        public Uri CspReportingUrl
        {

            set
            {
                // Like CspReporting, a new URL changes both the CSP report directives and the
                // Report-To endpoint.
                config.cspReportingUrl = value;
                DetermineCspHeaderValue();
                DetermineReportingToHeaderValue();
            }
            get => config.cspReportingUrl;
        }

        [RestProperty]
        public bool CspForceSecure
        {
            set
            {
                config.cspForceSecure = value;
                DetermineCspHeaderValue();
            }
            get => config.cspForceSecure;
        }

        [RestProperty]
        public List<string> CspFrameSites
        {
            // Null is stored as an empty list, so DetermineCspHeaderValue can always enumerate the
            // sites.
            set { config.cspFrameSites = value ?? new List<string>(); }
            get { return config.cspFrameSites; }
        }

        /// <summary>
        /// CspValue limits frame-src to the configured sites. The next two are variants built from
        /// the same prefix. All three are null when CSP is neither enforced nor reporting to a URL.
        /// </summary>
        public string CspValue { private set; get; }
        public string CspAnyFrameSitesValue { private set; get; }
        public string CspAnyFormValue { private set; get; }

        /// <summary>
        /// Builds the three CSP strings from one shared prefix. The prefix is
        /// upgrade-insecure-requests when forced, then default-src 'self', then the direct storage
        /// domain, then the report directives. Snapshots are taken before and after the frame sites
        /// are added.
        /// </summary>
        internal void DetermineCspHeaderValue()
        {
            // With enforcement off, the strings are still built as long as reporting is on and a
            // URL is set. They are nulled only when neither applies.
            if (!CspEnforce)
            {
                if (!CspReporting || CspReportingUrl == null)
                {
                    CspValue = null;
                    CspAnyFrameSitesValue = null;
                    CspAnyFormValue = null;
                    return;
                }
            }

            CspValue = (CspForceSecure ? "upgrade-insecure-requests; " : "") + "default-src 'self'; ";
            // When storage allows direct access from all or from the server, the storage domain is
            // added as an https source.
            var zone = Database.Storage;
            if (zone.DirectAccess == DirectStorageAccess.All || zone.DirectAccess == DirectStorageAccess.Server)
            {
                // firefox doesn't seem to understand "*.domain". It does understand "https://*.domain".
                // but chrome doesn't understand that (report uri being blocked). Chromes *.domain leads to 403.
                // so: http://domain allows for both chrome and firefox.
                if (zone.DirectAccessDomain.EndsWith("/"))
                {
                    CspValue += " https://" + zone.DirectAccessDomain.Substring(0, zone.DirectAccessDomain.Length - 1);
                }
                else
                {
                    CspValue += " https://" + zone.DirectAccessDomain;
                }
            }

            if (CspReporting && CspReportingUrl != null)
            {
                // Adds report-uri with the configured URL and report-to naming endpoint-1, the
                // group that ReportToValue declares.
                CspValue += "; report-uri " + CspReportingUrl + "; report-to endpoint-1";
            }


            // Snapshot taken before the site list is added: this variant allows frames only from
            // 'self'.
            CspAnyFrameSitesValue = CspValue + "; frame-src 'self'";

            CspValue += "; frame-src";
            foreach (var frameSite in CspFrameSites)
            {
                CspValue += " https://" + frameSite;
            }

            // Taken before the closing separator: the configured frame sites plus 'self'.
            CspAnyFormValue = CspValue + " 'self'";

            // Only CspValue gets the trailing "; ".
            CspValue += "; ";
        }

        /// <summary>
        /// JSON for the Report-To header, or null when reporting is off or has no URL.
        /// </summary>
        public string ReportToValue { private set; get; }

        [RestProperty]
        public bool CorsAuthEnabled
        {
            set { config.corsAuthEnabled = value; }
            get { return config.corsAuthEnabled; }
        }

        [RestProperty]
        public List<string> CorsAuthSites
        {
            // Null is stored as an empty list, so readers never get null.
            set { config.corsAuthSites = value ?? new List<string>(); }
            get { return config.corsAuthSites; }
        }

        /// <summary>
        /// The parent entity is always the system database entity, whatever ID is stored in
        /// data.Parent.
        /// </summary>
        public override IEntity Parent => Database.System;

        /// <summary>
        /// Raw parent ID on the row, kept apart from Parent, which always returns Database.System.
        /// </summary>
        internal Guid Parent_
        {
            set => data.Parent = value;
            get => data.Parent;
        }

        /// <summary>
        /// Returns the live Config instance, so changes made through it are saved by the next
        /// Flush.
        /// </summary>
        internal Config Options => config;

        /// <summary>
        /// Cached ZoneKeyPair, built once from config.keyPair by the KeyPair getter.
        /// </summary>
        private ZoneKeyPair keyPair;

        internal ZoneKeyPair KeyPair
        {
            get
            {
                // The first read generates a private key, stores its Base64 form in config and
                // flushes it into data.Settings. The row itself is written only by a later commit.
                if (config.keyPair == null)
                {
                    config.keyPair = Convert.ToBase64String(ZoneKeyPair.NewPrivateKey());
                    Flush();
                }
                // Built once per instance from the stored Base64 and reused on every later read.
                return keyPair ??= new ZoneKeyPair(Convert.FromBase64String(config.keyPair));
            }
        }

        internal BillableInfo BillableInfo_
        {
            // Replaces the whole billable block; it is saved with the other options on the next
            // Flush.
            set => config.billable = value;
            get => config.billable;
        }

        /// <summary>
        /// Built last in Initialize, after the keychain and license exist.
        /// </summary>
        public ServiceRoot ServiceRoot { private set; get; }


        /// <summary>
        /// The collections below are assigned only in Initialize. They stay null on a zone that has
        /// not been loaded as a stored row or committed as new.
        /// </summary>
        public Agents Agents { private set; get; }
        public Contents Contents { private set; get; }
        public Tags Tags { private set; get; }
        public IdentitySources IdentitySources { private set; get; }
        public IdentityProviders IdentityProviders { private set; get; }
        public Identities Identities { private set; get; }
        public Contacts Contacts { private set; get; }
        public Users Users { private set; get; }
        public Groups Groups { private set; get; }
        public Packages Packages { private set; get; }
        public Deployments Deployments { private set; get; }
        public Workspaces Workspaces { private set; get; }
        public Sessions Sessions { private set; get; }
        public Policies Policies { private set; get; }
        public EntityPermissions Permissions { private set; get; }
        public Contexts Contexts { private set; get; }
        public Settings Settings { private set; get; }
        public Views Views { private set; get; }
        public Variables Variables { private set; get; }
        public MailServers MailServers { private set; get; }
        public DeviceCollections Collections { private set; get; }
        public Devices Devices { private set; get; }
        public Licenses Licenses { private set; get; }
        public Authenticators Authenticators { private set; get; }
        public Connectors Connectors { private set; get; }
        public Credentials Credentials { private set; get; }

        [RestProperty]
        public Tasks Tasks { private set; get; }
        public ScheduledTasks ScheduledTasks { private set; get; }
        public Teams Teams { private set; get; }
        public Themes Themes { private set; get; }
        public Events Events { private set; get; }
        internal Keychain Keychain_ { private set; get; }
        public Tokens Tokens { private set; get; }

        [RestProperty]
        public GaldezoLicense License { private set; get; }

        [RestProperty]
        public Servers Servers { private set; get; }

        [RestProperty]
        public SystemUpdates SystemUpdates { private set; get; }

        public Certificates Certificates { private set; get; }
        public MailTemplates MailTemplates { private set; get; }

        /// <summary>
        /// Queries the DAL with CacheBehavior.Fresh on every read; nothing is cached on the
        /// instance.
        /// </summary>
        [RestProperty]
        public DateTime? LastLogin => DAL.Zones.GetLastLogin(ID, CacheBehavior.Fresh);

        [RestProperty]
        public ZoneInsights Insights { private set; get; }

        /// <summary>
        /// Starts from an empty row and default Config. Initialize is not run, so collections,
        /// keychain and license are created only when InternalCommit adds the zone. The header
        /// strings stay null until one of their setters runs.
        /// </summary>
        public Zone() : base(new DAL.Zone())
        {
            ;
        }

        internal Zone(DAL.Zone zone) : base(zone)
        {
            // Null or empty Settings gives default options. Otherwise they are deserialized with
            // System.ContractDerivedTypes, the same setting Flush uses to write them.
            if (string.IsNullOrEmpty(zone.Settings))
            {
                config = new Config();
            }
            else
            {
                config = JsonSerializer.FromString<Config>(zone.Settings, System.ContractDerivedTypes);
            }

            // Rows still marked New are not stored yet, so InternalCommit builds their collections
            // and keys after the insert instead.
            if (zone.ObjectState != Galdezo.DAL.DataObjectState.New)
            {
                Initialize();
            }

            // These run after config is loaded because each one reads options through the
            // properties.
            DetermineHstsHeaderValue();
            DetermineCspHeaderValue();
            DetermineReportingToHeaderValue();
        }


        /// <summary>
        /// Serializes the whole Config into data.Settings. Nothing is written to storage here; the
        /// DAL Add or Modify in InternalCommit does that.
        /// </summary>
        protected void Flush()
        {
            // Save object to storage
            data.Settings = JsonSerializer.ToString(config, System.ContractDerivedTypes);
        }

        /// <summary>
        /// Picks the connect action from the caller's token. API tokens need the API action,
        /// connector tokens the connector action, and any other token type the client action. A
        /// missing token throws before any check.
        /// </summary>
        public bool Authorized(EnvironmentContext environment)
        {
            string action;
            switch (environment.Token?.Environment)
            {
                case EnvironmentType.API:
                    action = Global.KEY_PERMISSION_ACTION_API_CONNECT;
                    break;

                case EnvironmentType.Connector:
                    action = Global.KEY_PERMISSION_ACTION_CONNECTOR_CONNECT;
                    break;

                case null:
                    throw new Exception("Invalid environment token.");

                default:
                    action = Global.KEY_PERMISSION_ACTION_CLIENT_CONNECT;
                    break;
            }
            return Authorized(environment, EffectiveDepth.Self, action);
        }

        /// <summary>
        /// Delete is refused for the primary zone and for the zone the caller's environment belongs
        /// to. Every other action, and delete on any other zone, goes to the base check.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // The primary zone and the zone of the environment cannot be deleted
            if (data.Primary || environment?.Zone?.ID.Equals(ID) == true)
            {
                if (action.Equals(Global.KEY_PERMISSION_ACTION_DELETE))
                {
                    return false;
                }
            }
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Binds the zone collections, each created with this zone's ID and some with the system ID
        /// as well. It then builds the keychain, tokens, license and service root in that order,
        /// because Tokens needs Keychain_.
        /// </summary>
        private void Initialize()
        {
            var agents = Galdezo.Server.BLL.Agents.GetAll(ID);
            Agents = agents;
            Contents = Galdezo.Server.BLL.Contents.Instance(ID);
            Tags = Galdezo.Server.BLL.Tags.Get(new Guid[] { ID, Database.System.ID });
            IdentitySources = Galdezo.Server.BLL.IdentitySources.Instance(ID);
            IdentityProviders = Galdezo.Server.BLL.IdentityProviders.Get(ID);
            Identities = Galdezo.Server.BLL.Identities.Instance(ID);
            Contacts = Galdezo.Server.BLL.Contacts.Instance(ID);
            Users = Galdezo.Server.BLL.Users.Instance(ID);
            Groups = Galdezo.Server.BLL.Groups.List(ID);
            Packages = Galdezo.Server.BLL.Packages.Instance(ID);
            Deployments = Galdezo.Server.BLL.Deployments.Instance(ID);
            Workspaces = Galdezo.Server.BLL.Workspaces.Instance(ID);
            Sessions = Galdezo.Server.BLL.Sessions.Resolve(ID);
            Policies = Galdezo.Server.BLL.Policies.Get(new Guid[] { ID, Database.System.ID });
            Permissions = EntityPermissions.Get(new Guid[] { ID, Database.System.ID });
            Contexts = Galdezo.Server.BLL.Contexts.GetInstance(ID);
            Settings = Galdezo.Server.BLL.Settings.Instance(new Guid[] { ID, Database.System.ID }, SettingPlacement.Zone);
            Views = Galdezo.Server.BLL.Views.Load(new Guid[] { ID, Database.System.ID });
            Variables = Galdezo.Server.BLL.Variables.Get(new Guid[] { ID });
            MailServers = Galdezo.Server.BLL.MailServers.GetInstance(ID);
            Collections = DeviceCollections.Container(ID);
            Devices = Galdezo.Server.BLL.Devices.Instance(ID);
            Licenses = Galdezo.Server.BLL.Licenses.Instance(ID);
            Teams = Galdezo.Server.BLL.Teams.Instance(ID);
            Authenticators = Galdezo.Server.BLL.Authenticators.Instance(ID);
            Connectors = Galdezo.Server.BLL.Connectors.Instance(ID);
            Credentials = Galdezo.Server.BLL.Credentials.Get(ID);
            Tasks = Galdezo.Server.BLL.Tasks.Create(new Guid[] { ID, Database.System.ID });
            ScheduledTasks = Galdezo.Server.BLL.ScheduledTasks.Instance(new Guid[] { ID, Database.System.ID });
            Themes = Themes.Instance(ID);
            Events = Galdezo.Server.BLL.Events.Filter(ID, null, null, null);
            Certificates = Galdezo.Server.BLL.Certificates.Singleton(ID);
            MailTemplates = Galdezo.Server.BLL.MailTemplates.Instance(new Guid[] { ID, Database.System.ID });
            Servers = Galdezo.Server.BLL.Servers.Instance(new Guid[] { ID, Database.System.ID });
            SystemUpdates = Galdezo.Server.BLL.SystemUpdates.GetInstance(new Guid[] { ID, Database.System.ID });
            Insights = Galdezo.Server.BLL.EntityInsights.Instance<ZoneInsights>(ID);



            // Get encryption keychain for zone
            var secret = data.Secret;
            try
            {
                // A null secret or one shorter than four bytes is discarded, so the keychain is
                // built with null.
                if (secret != null && secret.Length >= 4)
                {
                    // A secret whose first four bytes are the ASCII characters '+Be/' is treated
                    // as encrypted text: it is decrypted with the zone and system IDs, then
                    // Base64-decoded into the raw secret. Any other secret of four or more bytes
                    // is used as stored.
                    if (secret[0] == '+' &&
                        secret[1] == 'B' &&
                        secret[2] == 'e' &&
                        secret[3] == '/')
                    {
                        secret = Convert.FromBase64String(Encryption.Decrypt(ID, Encoding.ASCII.GetString(secret), Database.System.ID));
                    }
                }
                else
                {
                    secret = null;
                }
            }
            catch (Exception)
            {
                // If decryption or decoding fails, secret keeps its stored bytes and the keychain
                // is built from them.
                ; // Ignore error
            }

            // Tokens is created from this keychain, so the keychain must exist first.
            Keychain_ = new Keychain(secret);
            Tokens = new Tokens(EntityType.Zone, ID, Keychain_);

            var license = data.License;
            // License bytes follow the same '+Be/' rule as the secret. Here, though, a failed
            // decryption sets license to null instead of keeping the stored bytes, and a null or
            // short value reaches Load unchanged.
            if (license != null && license.Length >= 4)
            {
                try
                {
                    if (license[0] == '+' &&
                        license[1] == 'B' &&
                        license[2] == 'e' &&
                        license[3] == '/')
                    {
                        license = Convert.FromBase64String(Encryption.Decrypt(ID, Encoding.ASCII.GetString(license), Database.System.ID));
                    }
                }
                catch (Exception)
                {
                    license = null;
                }
            }
            License = GaldezoLicense.Load(this, license);
            ServiceRoot = new ServiceRoot(this);
        }
        /// <summary>
        /// Checks the delete action, which IsAuthorized refuses for the primary and current zone,
        /// then removes the row. A DAL reference error becomes RestResourceReferencedException
        /// carrying the zone name; other DAL errors are rethrown unchanged.
        /// </summary>
        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, Global.KEY_PERMISSION_ACTION_DELETE))
            {
                throw new RestAccessDeniedException();
            }

            try
            {
                DAL.Zones.Remove(ID);
            }
            catch (Galdezo.DAL.DalException error)
            {
                if (error is Galdezo.DAL.DalReferencedException)
                {
                    throw new RestResourceReferencedException(Name);
                }

                throw;
            }
        }

        protected internal override void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state)
        {
            // The create action is checked for new rows and the modify action otherwise.
            if (!Authorized(context, state == Galdezo.DAL.DataObjectState.New ? Global.KEY_PERMISSION_ACTION_CREATE : Global.KEY_PERMISSION_ACTION_MODIFY))
            {
                throw new RestAccessDeniedException();
            }

            // Create new encryption keychain for zone
            if (Keychain_ == null)
            {
                // A zone that was never initialized has no keychain, so any stored secret is
                // dropped and a new keychain is made in its place.
                data.Secret = null;
                Keychain_ = new Keychain();
            }

            if (data.Secret == null)
            {
                // The secret is stored as the Base64 of the keychain secret, encrypted with the
                // zone and system IDs and kept as ASCII bytes; Initialize decodes this form on
                // load.
                data.Secret = Encoding.ASCII.GetBytes(Encryption.Encrypt(ID, Convert.ToBase64String(Keychain_.Secret), Database.System.ID, true));
            }

            // Set state and commit
            var changes = data.Changed();
            // The changed-field list is taken before Flush, so it reflects only edits made before
            // the commit. It is used below to detect a certificate change.
            try
            {
                Flush();
                if (state == Galdezo.DAL.DataObjectState.New)
                {
                    DAL.Zones.Add(data);
                    // Runs after Add so collections and keys are bound to the stored row. It
                    // rebuilds Keychain_ from the data.Secret just written.
                    Initialize();
                }
                else
                {
                    DAL.Zones.Modify(data);
                }

                // Server software packages are applied again when a new zone has a certificate, or
                // when an existing zone's certificate field changed.
                bool forceSystemEvents = (state == Galdezo.DAL.DataObjectState.New && data.Certificate.HasValue) || changes.Contains(nameof(DAL.Zone.Certificate));
                if (forceSystemEvents || forceSystemEvents)
                {
                    Database.System.Servers.ApplySoftwarePackages(EnvironmentContext.System, true, false);
                }
            }
            catch (Galdezo.DAL.DalException error)
            {
                if (error is Galdezo.DAL.DalDuplicateException duplicate)
                {
                    // A duplicate on the UQ_Zones_Name index is reported against Name; a duplicate
                    // on any other index is reported against VirtualHost.
                    throw new RestDuplicateResourceException(string.Equals(duplicate.Index, "UQ_Zones_Name") ? nameof(Name) : nameof(VirtualHost));
                }

                throw;
            }
        }

        /// <summary>
        /// Yields each policy once by ID, this zone's permissions first and then the base entity's.
        /// Without Permissions, as on a zone not yet initialized, it yields the system permissions
        /// only, without deduplication, and stops.
        /// </summary>
        protected internal override IEnumerable<Policy> Effective(EnvironmentContext context, EffectiveDepth depth, CacheBehavior behavior)
        {
            HashSet<Guid> previous = null;
            if (Permissions != null)
            {
                previous = new HashSet<Guid>();
                foreach (var currentPolicy in Permissions.Effective(context, behavior))
                {
                    if (previous.Add(currentPolicy.ID))
                    {
                        yield return currentPolicy;
                    }
                }
            }
            else
            {
                foreach (var currentPolicy in Database.System.Permissions.Effective(context, behavior))
                {
                    yield return currentPolicy;
                }

                yield break;
            }

            foreach (var currentPolicy in base.Effective(context, depth, behavior))
            {
                if (previous.Add(currentPolicy.ID))
                {
                    yield return currentPolicy;
                }
            }
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public string CreateLicenseRequest(RestRequestContext request)
        {
            var container = request.Session as EnvironmentContext;
            if (!Authorized(container, Global.KEY_PERMISSION_ACTION_LICENSE_UPDATE_REQUEST_CREATE))
            {
                throw new RestAccessDeniedException();
            }

            return GaldezoLicense.CreateRequest(this);
        }

        /// <summary>
        /// Decodes the Base64 response and loads it to check its state, then stores it encrypted. A
        /// license that is neither Active nor OverUsage throws and nothing is saved. Invalid Base64
        /// throws before any check.
        /// </summary>
        public void InstallLicenseResponse(string response)
        {
            byte[] update = Convert.FromBase64String(response);
            var license = GaldezoLicense.Load(this, update);
            // The encrypted form is prepared before the state check, but it is written only after
            // the check passes.
            update = Encoding.ASCII.GetBytes(Encryption.Encrypt(ID, Convert.ToBase64String(update), Database.System.ID, true));
            if (license.State != GaldezoLicenseState.Active && license.State != GaldezoLicenseState.OverUsage)
            {
                throw new Exception("Warning! License state must be active to be accepted. Current license state: " + license.State + ".");
            }

            DAL.Zones.SetLicense(ID, update);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public void InstallLicenseResponse(RestRequestContext request, string response)
        {
            var container = request.Session as EnvironmentContext;
            if (!Authorized(container, Global.KEY_PERMISSION_ACTION_LICENSE_UPDATE_RESPONSE_CREATE))
            {
                throw new RestAccessDeniedException();
            }

            InstallLicenseResponse(response);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task InstallLicense(RestRequestContext request, string key)
        {
            var container = request.Session as EnvironmentContext;
            if (!Authorized(container, Global.KEY_PERMISSION_ACTION_LICENSE_REFRESH))
            {
                throw new RestAccessDeniedException();
            }

            return TaskHandlers.RefreshLicense.Create(container, this, key ?? throw new ArgumentNullException(nameof(key)));
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task RefreshLicense(RestRequestContext request)
        {
            var container = request.Session as EnvironmentContext;
            if (!Authorized(container, Global.KEY_PERMISSION_ACTION_LICENSE_REFRESH))
            {
                throw new RestAccessDeniedException();
            }

            return TaskHandlers.RefreshLicense.Create(container, this, null);
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public GaldezoLicenseReport GetLicenseReport(RestRequestContext request)
        {
            var container = request.Session as EnvironmentContext;
            if (!Authorized(container, Global.KEY_PERMISSION_ACTION_LICENSE_READ_BILLING_REPORT))
            {
                throw new RestAccessDeniedException();
            }

            // Returns null until a license exists, billable info is present and the billable count
            // has been refreshed.
            if (License == null || config.billable == null || !License.BillableRefreshedAt.HasValue)
            {
                return null;
            }

            GaldezoLicenseReport report = new GaldezoLicenseReport
            {
                Purchased = License.PurchasedCount,
                Excluded = License.ExcludedCount,
                Billable = License.BillableCount,
                PurchasedType = License.PurchasedType,
                RefreshedAt = License.BillableRefreshedAt.Value
            };


            // The breakdown is added only when the caller is in this zone and the purchased type
            // is billing or subscription, compared without regard to case. Otherwise the report
            // carries the totals alone.
            if (container.Zone?.ID.Equals(ID) == true &&
                (string.Equals(License.PurchasedType, Global.KEY_ZONE_TYPE_BILLING, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(License.PurchasedType, Global.KEY_ZONE_TYPE_SUBSCRIPTION, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var p in config.billable.permissions)
                {
                    // Each identity ID is resolved by name in the caller's context with fresh
                    // cache behavior.
                    report.Permissions.Add(new GaldezoLicenseReportPermission
                    {
                        Count = p.users,
                        Identity = Galdezo.Server.BLL.IdentityRef.Get(container, p.identity.id, IdentityRefType.Name, CacheBehavior.Fresh)
                    });
                }
            }

            return report;
        }

        public void RemoveLicense()
        {
            // Clears the stored license bytes for this zone ID.
            DAL.Zones.SetLicense(ID, null);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public void RemoveLicense(RestRequestContext request)
        {
            var container = request.Session as EnvironmentContext;
            if (!Authorized(container, Global.KEY_PERMISSION_ACTION_LICENSE_CLEAR))
            {
                throw new RestAccessDeniedException();
            }

            RemoveLicense();
        }


        [RestOperation(Type = RestOperationKind.Action)]
        public Task AcmeNewOrder()
        {
            if (!IsAuthorized(EnvironmentContext.Current, Global.KEY_PERMISSION_ACTION_ACME_ORDER_NEW))
            {
                throw new RestAccessDeniedException();
            }

            // Load latest zone state
            var zone = Database.System.Zones.Get(EnvironmentContext.System, ID, CacheBehavior.Bypass, CacheAccess.ReadWrite);
            // Refused with a bad-request error when ACME is off or an order task is still running.
            if (!config.acme.enabled || AcmeCurrentOrder() != null)
            {
                throw new RestBadRequestException();
            }

            var task = TaskHandlers.AcmeOrder.Schedule(EnvironmentContext.System, this, true);
            zone.config.acme.orderTaskId = task.ID;
            zone.Commit(EnvironmentContext.System);
            return task;
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task AcmeCurrentOrder()
        {
            if (!config.acme.enabled || !config.acme.orderTaskId.HasValue)
            {
                return null;
            }

            var task = Galdezo.Server.BLL.Tasks.FetchTask(EnvironmentContext.System, config.acme.orderTaskId.Value, CacheBehavior.Bypass, CacheAccess.Read);
            if (task == null || task.State == TaskState.Failed || task.State == TaskState.Cancelled || task.State == TaskState.Success)
            {
                return null;
            }

            return task;
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task AcmeOrder()
        {
            if (!config.acme.orderTaskId.HasValue)
            {
                return null;
            }

            return Galdezo.Server.BLL.Tasks.FetchTask(EnvironmentContext.System, config.acme.orderTaskId.Value, CacheBehavior.Bypass, CacheAccess.Read);
        }

        /// <summary>
        /// Yields nothing when ACME is off, no authorizations are stored or mode is null.
        /// Authorizations without challenges are skipped.
        /// </summary>
        internal IEnumerable<Acme.AcmeAuthorizationChallenge> AcmeAuthorizationChallenges(string mode)
        {
            if (!config.acme.enabled || config.acme.orderAuthorizations == null || mode == null)
            {
                yield break;
            }

            foreach (var auth in config.acme.orderAuthorizations)
            {
                if (auth.Challenges == null)
                {
                    continue;
                }

                foreach (var chall in auth.Challenges)
                {
                    // The type match ignores case, so mode "HTTP-01" matches a challenge of type
                    // "http-01".
                    if (!mode.Equals(chall.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    yield return chall;
                }
            }
        }

        /// <summary>
        /// Built under the same condition as the report directives in CspValue: reporting on and a
        /// URL set.
        /// </summary>
        private void DetermineReportingToHeaderValue()
        {
            if (!CspReporting || CspReportingUrl == null)
            {
                ReportToValue = null;
            }
            else
            {
                // max_age is 86400 seconds (one day). The endpoint is the reporting URL with
                // "/report-api/csp" replaced by "/report-api/observe"; a URL without that path is
                // used unchanged.
                ReportToValue = "{\"group\": \"endpoint-1\", \"max_age\": " + (24 * 60 * 60) +
                        ", \"endpoints\": [{ \"url\": \"" + CspReportingUrl.ToString().Replace("/report-api/csp", "/report-api/observe") + "\" }] }";
            }
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public ZoneContentSummary GetContentInfo(RestRequestContext request)
        {
            // Wraps the DAL content summary for this zone's ID.
            return new ZoneContentSummary(DAL.Contents.Summary(ID));
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public void SetPrimary(RestRequestContext request)
        {
            var container = request.Session as EnvironmentContext;
            if (!Authorized(container, Global.KEY_PERMISSION_ACTION_SET_PRIMARY_ZONE))
            {
                throw new RestAccessDeniedException();
            }

            // Makes this zone the primary one through the DAL; the Primary property reflects it
            // once the row is loaded again.
            DAL.Zones.SetPrimary(ID);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public void RecoverAdminUser(RestRequestContext request, string username, string password, bool create = true, bool update = true)
        {
            var container = request.Session as EnvironmentContext;
            bool recover = Authorized(container, Global.KEY_PERMISSION_ACTION_RECOVER_ADMIN);
            // The caller needs the recover-admin action. When create is true, the create action is
            // enough instead; with create false, recover-admin is required.
            if (!recover && (!create || !Authorized(container, Global.KEY_PERMISSION_ACTION_CREATE)))
            {
                throw new RestAccessDeniedException();
            }

            byte[] hash = Identity.GetPasswordHash(password);
            Guid? userId = null;
            // Resetting an existing user's password needs both update and the recover permission.
            // Reset yields the user ID, or null when no user matches.
            if (update && recover)
            {
                userId = DAL.Users.Reset(ID, username, hash);
            }

            // With create set, a new user is added whenever no ID was found, including when a
            // reset was skipped for lack of recover permission.
            if (create && !userId.HasValue)
            {
                var user = new DAL.User
                {
                    Parent = ID,
                    Username = username,
                    Password = hash
                };
                DAL.Users.Add(user);
                userId = user.ID;
            }

            // With neither flag set, the user is only looked up, so the admin policy is granted
            // without changing the password.
            if (!create && !update)
            {
                userId = DAL.Users.Get(ID, username, CacheBehavior.Bypass, CacheAccess.ReadWrite)?.ID;
            }

            // Reaching here without a user ID throws a user-not-found error for the given
            // username.
            if (!userId.HasValue)
            {
                throw new RestBadRequestException(LocalStrings.UserNotFound, username);
            }

            var policy = Database.System.Policies.Get(Global.KEY_POLICY_ADMIN_GLOBAL, CacheBehavior.Fresh, CacheAccess.Read);
            if (policy == null)
            {
                throw new RestBadRequestException(LocalStrings.AdminPolicyNotFound, username);
            }
            // The entry ID joins zone ID and user ID with a colon, so repeating the call for the
            // same user writes the same entry.
            DAL.EntityPolicies.Set(new DAL.EntityPolicy
            {
                ID = ID + ":" + userId.Value,
                Parent = ID,
                Policy = policy.ID,
            });
        }

        /// <summary>
        /// These helpers use the zone keychain key, so they need Keychain_, which Initialize or
        /// InternalCommit sets; on a zone where neither has run it is null.
        /// </summary>
        public void EncryptJwe(JsonWebEncryption jwe)
        {
            jwe.Encrypt(Keychain_.GetKey());
        }

        public void DecryptJwe(JsonWebEncryption jwe)
        {
            jwe.Decrypt(Keychain_.GetKey());
        }

        public void SignJws(JsonWebSignature jws)
        {
            jws.Sign(Keychain_.GetKey());
        }

        public void VerifyJws(JsonWebSignature jws)
        {
            jws.VerifySignature(Keychain_.GetKey());
        }
        // ReSharper restore InconsistentNaming
    }
}
