/*
 * Pull connector that lists the remote applications and remote desktops published by a Remote
 * Desktop Services host over WMI in the ROOT\CIMV2\rdms namespace, and turns them into launchable
 * packages. Initialize must run first, because it stores the configuration and builds the
 * management scope that every query uses. The cache fills itself through Synchronize, which runs
 * Query once per enabled type; each Query tries a richer searcher first and falls back to a
 * narrower one on specific WMI errors. Get and List read only from the cached dictionary. Create
 * builds a package from a cached resource and then tries to attach entitlements resolved from the
 * WMI object.
 */
using Galdezo.Cache;
using Galdezo.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Text;

namespace Galdezo.Server.Connector.MicrosoftRDS
{
    public class Provider : ConnectorPull<Provider.Config>
    {
        // fields
        private static readonly byte[] DEFAULT_PNG;

        /// <summary>
        /// Set by Initialize; ToResource, Synchronize and Create all read it, so none of them work
        /// before Initialize has run.
        /// </summary>
        private Config m_config;
        /// <summary>
        /// The host, namespace and credentials shared by every searcher and by GetManagementObject.
        /// </summary>
        private ManagementScope m_scope;
        /// <summary>
        /// Holds the key-to-resource dictionary produced by Synchronize; Get and List read it
        /// through Value().
        /// </summary>
        private readonly CacheSynchronizer<Dictionary<string, Resource>> m_cache;

        // properties
        public override bool UseQuery => false;

        public override FeatureFlags Features => FeatureFlags.IsPull | FeatureFlags.NotifySync;

        // construct
        public Provider()
        {
            // create resource cache
            m_cache = new CacheSynchronizer<Dictionary<string, Resource>>(null, Synchronize, 5000, 60, 5000);
        }

        /// <summary>
        /// Renders the embedded bitmap to PNG bytes once per process. ToResource uses these bytes
        /// whenever WMI returns no icon or an empty one.
        /// </summary>
        static Provider()
        {
            using (var stream = new MemoryStream())
            {
                Resources.IconPng.Save(stream, ImageFormat.Png);
                stream.Position = 0;

                DEFAULT_PNG = stream.ToArray();
            }
        }

        // methods
        private string GetGUID(ManagementObject obj)
        {
            // A null GUID yields an empty string, which then becomes the resource version id.
            if (obj["GUID"] == null) return "";
            return obj["GUID"].ToString().Trim();
        }

        /// <summary>
        /// Maps one WMI row to a Resource whose id is the key chosen in Query and whose type is the
        /// URI passed in by Synchronize.
        /// </summary>
        private Resource ToResource(ManagementObject obj, string id, string type)
        {
            // FileExtensions is read only when the row carries that property, since the fallback
            // application query and both desktop queries do not select it. CollectionName is
            // trimmed, and becomes empty when null.
            var resource = new Resource(id)
            {
                Name = obj["Name"].ToString(),
                Icon = obj["ApplicationIcon"] is byte[] icon && icon.Length > 0 ? icon : DEFAULT_PNG,
                Type = type,
                Properties = {
                    { "terminalserver", obj["UserFolder"]?.ToString() },
                    { "file", HasProperty(obj, "FileExtensions") ? obj["FileExtensions"]?.ToString() : "" }
                },
                Version = new ResourceVersion(GetGUID(obj))
                {
                    Data = {
                        { "applicationid", (obj["CollectionName"] != null ? obj["CollectionName"].ToString().Trim() : "") },
                        { "terminalserver", obj["UserFolder"]?.ToString() }
                    }
                },
            };

            // add installer as a dependency when defined
            if (m_config.installDependencyId != null) resource.Version.Dependencies.Add(new EntityReference(EntityType.Resource, m_config.installDependencyId.Value));

            // When an install dependency is configured, every resource version references that
            // same dependency id.
            return resource;
        }

        /// <summary>
        /// Runs the searchers in order and stops after the first one that completes, so later
        /// searchers never run. A ManagementException from a searcher other than the last can move
        /// on to the next one; one from the last searcher is always rethrown. Rows added before a
        /// failure stay in the dictionary, and the next searcher overwrites any rows with the same
        /// keys.
        /// </summary>
        private void Query(Dictionary<string, Resource> resources, string type, ManagementObjectSearcher[] searchers)
        {
            for (var i = 0; i < searchers.Length; i++)
            {
                var searcher = searchers[i];

                try
                {
                    using (searcher)
                    {
                        using (var objects = searcher.Get())

                            foreach (ManagementObject obj in objects)
                            {
                                // The key is "UserGroup\Alias" when the row has a UserGroup
                                // property, for example "Sales\calc". A null UserGroup gives
                                // "\calc". Desktop queries do not select UserGroup, so desktop
                                // keys are the bare alias.
                                var appAlias = (HasProperty(obj, "UserGroup") ? obj["UserGroup"]?.ToString() + "\\" : "") + obj["Alias"].ToString();
                                var appId = appAlias;

                                // A later row with the same key replaces the earlier one.
                                resources[appId] = ToResource(obj, appId, type);
                            }
                    }

                    // no crash!
                    break;
                }
                catch (ManagementException ex)
                {
                    // last searcher?
                    if (i >= searchers.Length - 1) throw;

                    // Only these three codes fall through to the next, narrower searcher; any
                    // other code ends the synchronization by rethrowing.
                    switch (ex.ErrorCode)
                    {
                        case ManagementStatus.InvalidClass:
                        case ManagementStatus.InvalidObjectPath:
                        case ManagementStatus.ProviderLoadFailure:
                            break;

                        default:
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh dictionary on each call and ignores both the state and the previous
        /// contents. With both flags off it returns an empty dictionary. Applications are queried
        /// before desktops, so a desktop whose alias matches an application key replaces that
        /// application.
        /// </summary>
        private Dictionary<string, Resource> Synchronize(object state, Dictionary<string, Resource> resources)
        {
            var output = new Dictionary<string, Resource>();

            // Enabled by default. The first query also selects FileExtensions; the fallback query
            // drops that column.
            if (m_config.remoteApps)
                Query(output, "http://www.microsoft.com/types/webserver/application/remote", new[]
                {
                    new ManagementObjectSearcher(m_scope, new ObjectQuery(@"SELECT CollectionName, UserGroup, Alias, ApplicationName, ApplicationPath, Folder, CommandLineSetting, RequiredCommandLine, UserFolder, ApplicationIcon, FileExtensions FROM RemoteApplication Where ShowInPortal = True")),
                    new ManagementObjectSearcher(m_scope, new ObjectQuery(@"SELECT CollectionName, UserGroup, Alias, ApplicationName, ApplicationPath, Folder, CommandLineSetting, RequiredCommandLine, UserFolder, ApplicationIcon FROM RemoteApplication Where ShowInPortal = True"))
                });

            // Off by default. The fallback query drops IconPath.
            if (m_config.remoteDesktops)
                Query(output, "http://www.microsoft.com/types/webserver/desktop/remote", new[]
                {
                    new ManagementObjectSearcher(m_scope, new ObjectQuery(@"SELECT CollectionName, Alias, CollectionDescription, UserFolder, IconIndex, IconPath FROM RemoteDesktop WHERE ShowInPortal = True")),
                    new ManagementObjectSearcher(m_scope, new ObjectQuery(@"SELECT CollectionName, Alias, CollectionDescription, UserFolder, IconIndex FROM RemoteDesktop WHERE ShowInPortal = True"))
                });

            return output;
        }

        /// <summary>
        /// The username is split at its first backslash only. "CORP\alice" gives the authority
        /// "ntlmdomain:CORP" with the user "alice", and "alice" alone gives "ntlmdomain:LOCAL".
        /// "a\b\c" gives the domain "a" and the user "b\c". The scope uses impersonation, packet
        /// privacy and a 30-second timeout.
        /// </summary>
        protected override void Initialize(Config config)
        {
            // store
            m_config = config;

            // domain identity?
            var identity = config.username.Split(new[] { '\\' }, 2);

            // connect
            m_scope = new ManagementScope(
                new ManagementPath()
                {
                    NamespacePath = @"ROOT\CIMV2\rdms",
                    Server = config.hostname
                },
                new ConnectionOptions()
                {
                    Authority = @"ntlmdomain:" + (identity.Length == 2 ? identity[0] : "LOCAL"),
                    Username = identity.Length == 2 ? identity[1] : identity[0],
                    Password = config.password,
                    Impersonation = ImpersonationLevel.Impersonate,
                    EnablePrivileges = true,
                    Timeout = new TimeSpan(0, 0, 30),
                    Authentication = AuthenticationLevel.PacketPrivacy
                }
            );
        }

        /// <summary>
        /// Backslash-escapes single quotes and backslashes so the value can sit inside a quoted
        /// object-path key. For example, O'Brien\x becomes O\'Brien\\x. A null input throws.
        /// </summary>
        private static string Escape(string input)
        {
            var sb = new StringBuilder(input.Length);

            for (var i = 0; i < input.Length; i++)
                switch (input[i])
                {
                    case '\'':
                        sb.Append("\\'");
                        break;

                    case '\\':
                        sb.Append("\\\\");
                        break;

                    default:
                        sb.Append(input[i]);
                        break;
                }

            return sb.ToString();
        }

        /// <summary>
        /// Splits the id at its first colon. "Coll:calc" addresses RemoteAppId "RDP-Tcp___calc" in
        /// collection "Coll"; an id without a colon addresses a RemoteDesktopId built from the
        /// whole id. Get() throws when the object cannot be fetched, and Create catches that.
        /// </summary>
        internal ManagementObject GetManagementObject(string id)
        {
            // get unique information about the resource
            var spec = id.Split(new[] { ':' }, 2);

            // create local object
            var obj = new ManagementObject();
            // The scope must be set before Get() so the fetch goes to the configured host with the
            // configured credentials.
            obj.Scope = m_scope;

            if (spec.Length == 2)
            {
                // set location based on moniker
                obj.Path = new ManagementPath(@"RemoteAppId=""RDP-Tcp___" + Escape(spec[1]) + @""", CollectionName=""" + Escape(spec[0]) + @"""");
            }
            else
            {
                // set location based on moniker
                obj.Path = new ManagementPath(@"RemoteDesktopId=""RDP-Tcp.___" + Escape(id) + @"""");
            }

            // fetch object
            obj.Get();

            // done
            return obj;
        }

        /// <summary>
        /// Returns an empty list when the object has no ADSPath. Otherwise it resolves the groups
        /// shared to that path through Win32_TSRpc, and any exception is swallowed, so the caller
        /// may receive a partial or empty list.
        /// </summary>
        internal List<Entitlement> GetEntitlements(ManagementObject obj)
        {
            var entitlements = new List<Entitlement>();

            if (obj["ADSPath"] != null)
            {
                try
                {
                    // fetch alias path
                    var aliasPath = obj["ADSPath"].ToString();

                    // execute resolver
                    var remote = new ManagementClass(@"Win32_TSRpc");
                    var parameters = remote.GetMethodParameters("GetTSGroupSharedToADSPathEx");
                    parameters["sADsPath"] = aliasPath;

                    // execute method
                    var result = remote.InvokeMethod("GetTSGroupSharedToADSPathEx", parameters, null);

                    // fetch all groups
                    var identities = result["pdwSID"] as ManagementBaseObject;

                    // Each SID in the returned array becomes one entitlement of unknown identity
                    // type. When no array comes back, a single "AUTHENTICATED USERS" group
                    // entitlement is used instead.
                    if (identities != null && identities["SIDArray"] != null)
                    {
                        // collect all sids
                        foreach (ManagementBaseObject identity in (identities["SIDArray"] as ManagementBaseObject[]))
                        {
                            // fetch sid and dereference into identity
                            var securityIdentifier = identity["SecurityIdentifier"] as ManagementBaseObject;

                            // Entitlements are never approvers and are always published to the
                            // workspace.
                            entitlements.Add(new Entitlement()
                            {
                                Identity = new Identity()
                                {
                                    ID = securityIdentifier["SID"].ToString(),
                                    Type = IdentityType.Unknown
                                },
                                Approver = false,
                                Publish = PackageEntitlementPublish.Workspace
                            });
                        }
                    }
                    else
                    {
                        entitlements.Add(new Entitlement()
                        {
                            Identity = new Identity()
                            {
                                ID = "AUTHENTICATED USERS",
                                Type = IdentityType.Group
                            },
                            Approver = false,
                            Publish = PackageEntitlementPublish.Workspace
                        });
                    }
                }
                catch (Exception)
                {
                }
            }

            // If an exception stopped the loop partway, the entitlements collected before it are
            // still returned.
            return entitlements;
        }

        /// <summary>
        /// Get returns null for an id that is not cached, so resource.Version then throws a
        /// NullReferenceException. The package version reuses the resource version id, which comes
        /// from the WMI GUID.
        /// </summary>
        public override Package Create(ConnectorContext context, string id, IEnumerable<Setting> settings)
        {
            // get resource
            var resource = Get(context, id);

            // create package version using same id
            var version = new PackageVersion(resource.Version.ID);

            // Adds the dependency-install action set before the launch set, so the install runs
            // first. Its one device-context action installs the configured resource, which is
            // referenced both in the settings and as an entity attribute.
            if (m_config.installDependencyId != null)
            {
                // dependency installation
                var applicationIdAS = new ActionSet("resource.install")
                {
                    // always execute the automation
                    Frequency = ActionSetFrequency.Always,

                    /// always enabled
                    Enabled = true,

                    // always first
                    Process = ActionSetProcess.Sequential,

                    // overwrite existing settings
                    Type = ActionSetType.Install
                };

                // add to automation
                version.ActionSets.Add(applicationIdAS);

                // add actions
                var action = new Action("resource.install", "Install Dependent Resource", "com.microsoft.automation.action.dependency")
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.Device,
                    Settings = {
                        {  "condition", "install" },
                        { "resource", m_config.installDependencyId.Value }
                    }
                };

                // set attributes
                action.Attributes.Add(new Attribute("install")
                {
                    Entity = new EntityReference(EntityType.Resource, m_config.installDependencyId.Value)
                });

                // append
                applicationIdAS.Actions.Add(action);
            }

            // connection file contents
            var icon = resource.Version.Data["file"]?.ToString() ?? "";

            // create automation
            var installationAS = new ActionSet("install")
            {
                // always execute the automation
                Frequency = ActionSetFrequency.Always,

                /// always enabled
                Enabled = true,

                Process = ActionSetProcess.Sequential,

                // use when disabled
                Type = ActionSetType.Launch
            };

            // add to automation
            version.ActionSets.Add(installationAS);

            Action actionInstall;

            // An empty file value launches by host name on the standard RDP port 3389, together
            // with the terminal server folder. Otherwise the "launch-file" action ships the text
            // as a file.rdp attachment.
            if (icon.Length == 0)
            {
                // actions
                actionInstall = new Action("install", "Start Application/Desktop", "launch")
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.User,
                    Settings = {
                        { "hostname", m_config.hostname },
                        { "port", 3389 },
                        { "terminalserver", resource.Version.Data["terminalserver"].ToString() }
                    }
                };

                // none for launch method
            }
            else
            {
                // actions
                actionInstall = new Action("install", "Start Application/Desktop", "launch-file")
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.User,
                    Settings = {
                        { "file", "file.rdp" },
                    }
                };

                // The text is wrapped in a Content entity that serves it as UTF-8 bytes named
                // file.rdp.
                actionInstall.Attributes.Add(new Attribute("file")
                {
                    Entity = new Content(this, icon, "file.rdp"),
                    Settings = { { "path", "file.rdp" } }
                });
            }

            // Attaches the configured credential to whichever launch action was chosen above.
            if (m_config.credentialId != null)
            {
                actionInstall.Attributes.Add(new Attribute("credential")
                {
                    Entity = new EntityReference(EntityType.Credential, m_config.credentialId.Value)
                });
            }

            // append
            installationAS.Actions.Add(actionInstall);

            // setup
            var package = new Package(resource.ID, resource.Name, resource.Type)
            {
                // copy icon
                Icon = resource.Icon,

                // defaults
                Description = null,
                DisplayName = null,
                Enabled = true,
                Offline = true,
                Web = true,

                // version to use
                Version = version
            };

            // query image entitlements
            try
            {
                // Any failure to fetch the object or resolve its groups is swallowed, and the
                // package is returned without entitlements.
                var obj = GetManagementObject(id);

                // obtain all relevant user information
                package.Entitlements.AddRange(GetEntitlements(obj));
            }
            catch
            {
            }

            return package;
        }

        /// <summary>
        /// Returns null when the id is not a key in the cached dictionary; keys are those built in
        /// Query.
        /// </summary>
        public override Resource Get(ConnectorContext context, string id)
        {
            if (!m_cache.Value().TryGetValue(id, out var resource)) return null;

            return resource;
        }

        public override ResultSet List(ConnectorContext context)
        {
            // Returns every cached resource, applications and desktops together.
            return new ResultSet(m_cache.Value().Values);
        }

        /// <summary>
        /// Scans the row's properties with a case-sensitive ordinal comparison, so callers can
        /// avoid indexing a property the row does not carry.
        /// </summary>
        internal static bool HasProperty(ManagementObject wmiObject, string propertyName)
        {
            foreach (var o in wmiObject.Properties)
                if (o.Name == propertyName)
                    return true;

            return false;
        }

        /// <summary>
        /// Only the marked fields are deserialized; hostname, username and password are required.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Config
        {
            [JsonProperty(Required = true)]
            internal string hostname;

            [JsonProperty(Required = true)]
            internal string username;

            [JsonProperty(Required = true, Transform = true)]
            internal string password;

            /// <summary>
            /// When set, every launch action carries this credential.
            /// </summary>
            [JsonProperty]
            internal Guid? credentialId;

            /// <summary>
            /// When set, every resource version depends on this resource, and Create adds the
            /// dependency-install set.
            /// </summary>
            [JsonProperty]
            internal Guid? installDependencyId;

            /// <summary>
            /// Defaults to false, so desktops are listed only when enabled.
            /// </summary>
            [JsonProperty]
            internal bool remoteDesktops;

            /// <summary>
            /// Defaults to true, so applications are listed unless disabled.
            /// </summary>
            [JsonProperty]
            internal bool remoteApps = true;
        }
    }
}
