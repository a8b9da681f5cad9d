/*
 * Publishes the application and desktop pools read through a HorizonClient as connector resources,
 * and turns one of them into a launchable package on request. Initialize stores the config, builds
 * credentials, sets the pool-type flags and creates the client; the cache synchronizer then calls
 * SynchronizeResources to rebuild a dictionary of resources keyed by pool ID. Get and List only
 * read that cached dictionary, while Create takes a cached resource and adds install and launch
 * action sets plus entitlements fetched live from the client. The shared config drives URL
 * building, version strings and action settings, so SynchronizeResources relies on Initialize
 * having set the client and flags first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Logger;

using Galdezo.Server.Connector;

namespace Galdezo.Server.Connector.VMwareHorizon
{
    public class Provider : ConnectorPull<Provider.Config>
    {
        /// <summary>
        /// Opt-in serialization means only fields marked with JsonProperty are read; those marked
        /// Required must be present in the configuration.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class Config
        {
            [JsonProperty(Required = true)]
            internal Uri url;

            [JsonProperty]
            internal Uri publicUrl;

            [JsonProperty(Required = true)]
            internal string username;

            [JsonProperty(Required = true, Transform = true)]
            internal string password;

            /// <summary>
            /// When set, this ID appears in the version string, in the resource dependencies and in
            /// the Dependencies install action set that Create builds.
            /// </summary>
            [JsonProperty]
            internal Guid? installDependencyId;

            /// <summary>
            /// Zero leaves this out of the version string, but Create still passes the value as the
            /// web action's browser setting.
            /// </summary>
            [JsonProperty]
            internal int webClientBrowser;

            /// <summary>
            /// A value of 1 enables application pools and 2 enables desktop pools, and other values
            /// are ignored; null or empty enables neither, so synchronization yields an empty
            /// dictionary.
            /// </summary>
            [JsonProperty]
            public List<int> pools;

            [JsonProperty]
            public bool useWebClient = true;

            [JsonProperty]
            public bool useNativeClient = true;

            /// <summary>
            /// Flows into both launch actions and into the version string, so changing it changes
            /// every resource version.
            /// </summary>
            [JsonProperty]
            public bool needAuthSession = true;
        }
        public override bool UseQuery
        {
            get
            {
                return false;
            }
        }

        public override FeatureFlags Features
        {
            get
            {
                return FeatureFlags.IsPull | FeatureFlags.NotifySync;
            }
        }

        /// <summary>
        /// Holds the latest pool snapshot; SynchronizeResources is the callback that rebuilds it,
        /// and Get and List read from it.
        /// </summary>
        private readonly CacheSynchronizer<Dictionary<string, Resource>> resources;

        /// <summary>
        /// PNG bytes of the default bitmap, shared by every resource unless an application pool
        /// supplies a better icon.
        /// </summary>
        private static readonly Byte[] icon;

        internal Config config;

        private HorizonClient client;

        /// <summary>
        /// Both pool flags are set only in Initialize from config.pools, and only ever to true
        /// there.
        /// </summary>
        bool useApplicationPools;

        bool useDesktopPools;

        public Provider()
        {
            resources = new CacheSynchronizer<Dictionary<string, Resource>>(null, SynchronizeResources, 5000, 60, 5000);
        }

        /// <summary>
        /// Encodes the default bitmap to PNG once for the type, so each resource can reuse the same
        /// byte array.
        /// </summary>
        static Provider()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Resources.DefaultIconBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;

                icon = stream.ToArray();
            }
        }

        protected override void Initialize(Config config)
        {
            this.config = config;

            string[] pair = config.username.Split(new char[] { '\\' }, 2);

            NetworkCredential credentials = null;

            if (pair.Length == 2)
                credentials = new NetworkCredential(pair[1], config.password, pair[0]);
            else
                credentials = new NetworkCredential(pair[0], config.password);

            if (config.pools != null)
            {
                foreach (var p in config.pools)
                {
                    if (p == 1)
                        useApplicationPools = true;
                    else if (p == 2)
                        useDesktopPools = true;
                }
            }
            client = new HorizonClient(this.config.url, credentials);
        }

        /// <summary>
        /// The public URL wins over the API URL when set; application and desktop pools share one
        /// native path but use different web paths, and any other pool type yields null.
        /// </summary>
        private string GetPoolUri(PoolInfo pool, bool native)
        {
            Uri baseUri = config.publicUrl ?? config.url;

            if (pool is ApplicationPoolInfo)
            {
                // Escaping the display name keeps spaces and reserved characters inside the query
                // or path, e.g. "My App" becomes "My%20App".
                if (native)
                    return new Uri(baseUri, $"/view-client/openclienturl?name={Uri.EscapeDataString(pool.DisplayName)}&isLaunch=true").ToString();
                else
                    return new Uri(baseUri, $"/portal/info/apps/{Uri.EscapeDataString(pool.DisplayName)}").ToString();
            }
            else if (pool is DesktopPoolInfo)
            {
                if (native)
                    return new Uri(baseUri, $"/view-client/openclienturl?name={Uri.EscapeDataString(pool.DisplayName)}&isLaunch=true").ToString();
                else
                    return new Uri(baseUri, $"/portal/info/desktops/{Uri.EscapeDataString(pool.DisplayName)}").ToString();
            }
            return null;
        }

        /// <summary>
        /// Concatenates every enabled setting and URL into one string before CreateVersion, so the
        /// version changes whenever a URL or a relevant config value changes; with only the native
        /// client and needAuthSession enabled it is "nativeUrl=&lt;native uri&gt;needAuthSession;".
        /// </summary>
        private string CreateResourceVersion(PoolInfo pool)
        {
            string version = "";

            if (config.installDependencyId.HasValue)
            {
                version += $"installDependencyId={config.installDependencyId}";
            }

            if (config.useNativeClient)
            {
                version += $"nativeUrl={GetPoolUri(pool, true)}";
            }

            if (config.useWebClient)
            {
                version += $"webUrl={GetPoolUri(pool, false)}";
            }

            if (config.webClientBrowser != 0)
            {
                version += $"webClientBrowser={config.webClientBrowser.ToString()}";
            }

            if (config.needAuthSession)
                version += "needAuthSession;";

            return base.CreateVersion(version);
        }

        /// <summary>
        /// Builds a resource whose name falls back to pool.Name when the display name is empty; the
        /// Data entries hold the URLs, which Create reads back later, and the pool's internal name
        /// stored under "displayName".
        /// </summary>
        private Resource FromResource(PoolInfo pool)
        {
            var resource = new Resource(pool.ID)
            {
                Name = string.IsNullOrEmpty(pool.DisplayName) ? pool.Name : pool.DisplayName,
                Icon = icon,
                Version = new ResourceVersion(CreateResourceVersion(pool))
                {
                    Name = "",
                    Data =
                    {
                        ["nativeUrl"] = GetPoolUri(pool, true),
                        ["webUrl"] = GetPoolUri(pool, false),
                        ["displayName"] = pool.Name,
                        ["description"] = pool.Description
                    }
                }
            };
            if (config.installDependencyId.HasValue)
            {
                resource.Version.Dependencies.Add(new EntityReference(EntityType.Package, config.installDependencyId.Value));
            }
            // Application pools become Webapp resources and desktop pools become Desktop
            // resources; any other pool type keeps the Resource default type.
            if (pool is ApplicationPoolInfo)
            {
                resource.Type = ResourceType.Webapp;
            }
            else if (pool is DesktopPoolInfo)
            {
                resource.Type = ResourceType.Desktop;
            }
            return resource;
        }

        /// <summary>
        /// Returns a fresh dictionary rather than editing the current one, sized from the previous
        /// count or 64 on the first run; a later pool with an ID that is already present replaces
        /// the earlier entry.
        /// </summary>
        private Dictionary<string, Resource> SynchronizeResources(object state, Dictionary<string, Resource> current)
        {
            Dictionary<string, Resource> resources = new Dictionary<string, Resource>(current != null ? current.Count : 64);

            //
            // synchronize application pools
            //
            if (useApplicationPools)
            {
                // Icons are fetched per application, so each sync makes one extra client call for
                // every application pool.
                foreach (ApplicationPoolInfo app in client.GetApplicationPools())
                {
                    ApplicationIcon bestIcon = null;

                    //
                    // loop for best icon resolution
                    //
                    foreach (ApplicationIcon iconInfo in client.GetApplicationIcons(app.ID))
                    {
                        // A failure while checking one icon is logged, and the loop moves on to
                        // the next icon.
                        try
                        {
                            if (string.IsNullOrEmpty(iconInfo.Data))
                                continue;

                            //
                            // best icon uses the biggest resolution
                            //
                            if (bestIcon == null || iconInfo.Width > bestIcon.Width || iconInfo.Height > bestIcon.Height)
                            {
                                bestIcon = iconInfo;
                            }
                        }
                        catch (Exception e)
                        {
                            LogManager.Write(LogLevel.Error, e);
                        }
                    }

                    //
                    // register resource with icon data
                    //
                    Resource resource = FromResource(app);
                    // Applications with no usable icon keep the default PNG set in FromResource;
                    // otherwise the base64 data is decoded into raw icon bytes.
                    if (bestIcon?.Data != null)
                    {
                        resource.Icon = Convert.FromBase64String(bestIcon.Data);
                    }
                    resources[resource.ID] = resource;
                }
            }

            //
            // synchronize desktop pools
            //
            if (useDesktopPools)
            {
                foreach (DesktopPoolInfo desktop in client.GetDesktopPools())
                {
                    Resource resource = FromResource(desktop);

                    resources[resource.ID] = resource;
                }
            }

            return resources;
        }

        /// <summary>
        /// Lazily yields one entitlement per SID, calling the client for each SID only as the
        /// sequence is enumerated; a type equal to Desktop, ignoring case, selects desktop
        /// entitlements, and any other type selects application entitlements.
        /// </summary>
        private IEnumerable<Entitlement> EnumerateEntitlements(Resource resource)
        {
            EntitlementInfo entitlement = resource.Type.Equals(ResourceType.Desktop, StringComparison.OrdinalIgnoreCase) ? client.GetDesktopEntitlements(resource.ID) : client.GetApplicationEntitlements(resource.ID);

            foreach (var sid in entitlement.SIDs)
            {
                IdentityInfo sidInfo = client.GetSIDInfo(sid);

                int index = sidInfo.DisplayName.IndexOf('\\');

                // The source is the prefix before the first backslash of the display name, so
                // "DOMAIN\Users" gives "DOMAIN", and a name without a backslash gives null.
                string source = index != -1 ? sidInfo.DisplayName.Substring(0, index) : null;

                yield return new Entitlement()
                {
                    Approver = false,
                    Identity = new Identity()
                    {
                        DisplayName = sidInfo.Name,
                        Mail = sidInfo.Mail,
                        UserPrincipalName = sidInfo.UPN,

                        Name = sidInfo.LoginName ?? sidInfo.Name,
                        ID = sidInfo.GUID.ToString(),
                        Source = source,
                        Type = sidInfo.Group ? IdentityType.Group : IdentityType.User,
                    },
                    Publish = PackageEntitlementPublish.Workspace,
                    Stage = PackageStageType.Production
                };
            }
        }

        /// <summary>
        /// Builds the package from the cached resource: an optional dependency install set, then a
        /// Main launch set with a native action, a web action, or both, followed by entitlements.
        /// </summary>
        public override Package Create(ConnectorContext context, string id, IEnumerable<Setting> settings)
        {
            Resource rootResource = Get(context, id);

            // The package version reuses the resource version ID, which comes from
            // CreateResourceVersion, so the two change together.
            PackageVersion version = new PackageVersion(rootResource.Version.ID);

            //
            // dependency actions
            //
            if (config.installDependencyId.HasValue)
            {
                // Sequential install set holding the single action that installs the configured
                // dependency package on the device.
                ActionSet dependenciesActionSet = new ActionSet("Dependencies")
                {
                    Frequency = ActionSetFrequency.None,
                    Enabled = true,
                    Process = ActionSetProcess.Sequential,
                    Type = ActionSetType.Install
                };

                version.ActionSets.Add(dependenciesActionSet);

                Action installDependencyActon = new Action("Submanagement", "Install dependecy", ConnectorType.Package.ID)
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.Device,
                    Settings = new Dictionary<string, object>()
                    {
                        ["operation"] = "com.galdezo.actions.install",
                        ["packageID"] = config.installDependencyId.Value
                    }
                };

                installDependencyActon.Attributes.Add(new Attribute("com.galdezo.actions.install")
                {
                    Entity = new EntityReference(EntityType.Package, config.installDependencyId.Value)
                });

                dependenciesActionSet.Actions.Add(installDependencyActon);
            }

            //
            // main actions
            //
            ActionSet mainActionSet = new ActionSet("Main")
            {
                Frequency = ActionSetFrequency.None,
                Enabled = true,
                Process = ActionSetProcess.Sequential,
                Type = ActionSetType.Launch
            };

            // The Main set is added even when both clients are disabled, in which case it stays
            // empty.
            version.ActionSets.Add(mainActionSet);

            //
            // agent actions
            //
            if (config.useNativeClient)
            {
                // Launches the native client URL stored in the resource data in the user's
                // context.
                Action openNativeActon = new Action("Main", "Explorer", "com.galdezo.system.uri")
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.User,
                    Settings = new Dictionary<string, object>()
                    {
                        ["uri"] = rootResource.Version.Data["nativeUrl"],
                        ["needAuthSession"] = config.needAuthSession,
                        ["timeout"] = 30,
                        ["windowHidden"] = false,
                        ["windowMode"] = "normal",
                        ["windowReuse"] = false,
                        ["browser"] = 99,
                        ["windowHeight"] = 1
                    }
                };
                // With both clients enabled, the native action gets a Fallback filter set on the
                // fallback-to-web-client value; the web action is added after it in the same
                // sequential set.
                if (config.useWebClient)
                {
                    openNativeActon.Filters.Sets.Add(new FilterSet("Fallback")
                    {
                        Filters =
                        {
                            //
                            // fallback to web client
                            //
                            new Filter("fallback-to-web-client", "fallback-to-web-client")
                            {
                                Context = FilterContext.User,
                                Operator = FilterOperator.Equal,
                                Settings = new Dictionary<string, object>()
                                {
                                    ["container"] = "normal"
                                },
                                Value = "True"
                            }
                        }
                    });
                }

                mainActionSet.Actions.Add(openNativeActon);
            }

            // The web action opens the portal URL with the configured browser value, which may be
            // zero.
            if (config.useWebClient)
            {
                Action openWebActon = new Action("Main", "Browser", "com.galdezo.system.uri")
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.User,
                    Settings = new Dictionary<string, object>()
                    {
                        ["uri"] = rootResource.Version.Data["webUrl"],
                        ["browser"] = config.webClientBrowser,
                        ["needAuthSession"] = config.needAuthSession
                    }
                };

                mainActionSet.Actions.Add(openWebActon);
            }

            // The package name comes from the "displayName" data entry, which holds pool.Name,
            // while DisplayName takes the resource name, which prefers the pool's display name.
            Package package = new Package(rootResource.ID, rootResource.Version.Data["displayName"]?.ToString(), rootResource.Type)
            {
                Icon = rootResource.Icon,
                Description = rootResource.Version.Data["description"]?.ToString(),
                DisplayName = rootResource.Name,
                Enabled = true,
                Offline = true,
                Web = true,
                Version = version
            };
            package.Entitlements.AddRange(EnumerateEntitlements(rootResource));
            return package;
        }

        /// <summary>
        /// Reads the cache with CacheBehavior.Valid; an ID that is not in the current snapshot
        /// returns null.
        /// </summary>
        public override Resource Get(ConnectorContext context, string id)
        {
            if (!resources.Value(CacheBehavior.Valid).TryGetValue(id, out Resource resource))
                return null;

            return resource;
        }

        /// <summary>
        /// Wraps the resources of the current cached snapshot; the order depends on the dictionary.
        /// </summary>
        public override ResultSet List(ConnectorContext context)
        {
            return (new ResultSet(resources.Value(CacheBehavior.Valid).Values));
        }
    }
}
