/*
 * A pull connector that builds a catalog of remote desktop feed resources and turns a chosen one
 * into a deployable package. The cache calls Synchronize, which asks one or two feed clients for
 * their resources, depending on the configured scope, and wraps each in a Resource whose version
 * comes from its connection file. Get and List only read the dictionary that Synchronize produced.
 * Create looks a resource up and builds action sets that distribute its connection file,
 * optionally preceded by a dependency package and followed by a web-client step. Synchronize,
 * MakeResource and Create all read _config, so Initialize must have run first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.OAuth2;




namespace Galdezo.Server.Connector.MicrosoftWVD
{
    /// <summary>
    /// Wraps a stream supplied by the caller; GetStream ignores the context and hands back that
    /// same stream on every call.
    /// </summary>
    public class Content : Galdezo.Server.Connector.Content
    {
        private readonly Provider _provider;
        private readonly Stream _stream;

        public Content(Provider provider, Stream stream, string filename)
        {
            _provider = provider;
            _stream = stream;

            this.Filename = filename;
        }

        public override Stream GetStream(ConnectorContext context)
        {
            return _stream;
        }
    }

    public class Provider : ConnectorPull<Provider.Config>
    {
        /// <summary>
        /// Matches a whole line, with its line break, whose key is Id, Caption, Description,
        /// InstallDate or Architecture, in any letter case. Multiline makes ^ and $ work per line,
        /// so MakeVersion can drop those lines and they never change a version.
        /// </summary>
        private static readonly Regex Pattern = new Regex(@"^(Id|Caption|Description|InstallDate|Architecture)[\t ]*=[\t ]*.*?$\r\n?", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Filled by the static constructor with the embedded logo as PNG bytes; used as the icon
        /// for feed resources that have none.
        /// </summary>
        private static readonly byte[] IconData = null;

        /// <summary>
        /// Both clients are created lazily on the first Synchronize that needs them and reused on
        /// later runs.
        /// </summary>
        private RemoteDesktopFeedClient _csp;
        private RemoteDesktopFeedClient _cspFallback;
        private Config _config;

        public override bool UseQuery => false;
        public override FeatureFlags Features => FeatureFlags.IsPull | FeatureFlags.NotifySync;

        private readonly CacheSynchronizer<Dictionary<string, Resource>> _cache;

        public Provider()
        {
            // The cache rebuilds its dictionary by calling Synchronize; Get and List read it
            // through _cache.Value().
            _cache = new CacheSynchronizer<Dictionary<string, Resource>>(null, Synchronize, 20000, 60, 10000);
        }

        static Provider()
        {
            using (var stream = new MemoryStream())
            {
                Resources.LogoImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;

                IconData = stream.ToArray();
            }
        }

        /// <summary>
        /// The version text is the connection file with the Pattern lines removed, plus "_web" when
        /// useWebClient is set, plus "_" and the publisher update time when present. So a toggled
        /// web mode or a new publish time yields a new version, while edits to only the stripped
        /// lines do not.
        /// </summary>
        private string MakeVersion(RemoteDesktopFeedClient.FeedResource data)
        {
            var version = Pattern.Replace(Encoding.UTF8.GetString(data.ConnectionFile), "") + (_config.useWebClient ? "_web" : "") + (data.PublisherUpdated.HasValue ? $"_{data.PublisherUpdated.Value}" : string.Empty);

            return CreateVersion(version);
        }

        /// <summary>
        /// The icon falls back to IconData when the feed icon is null or empty. The version's Data
        /// keeps the raw connection file, the publisher and resource ids, and one of two markers
        /// picked by the fallback flag; Properties keeps the folder and the flag itself.
        /// </summary>
        private Resource MakeResource(RemoteDesktopFeedClient.FeedResource data, bool fallback)
        {
            var resource = new Resource(data.Id)
            {
                Name = data.Title,
                Icon = data.Icon != null && data.Icon.Length > 0 ? data.Icon : IconData,
                Type = data.Type,
                Version = new ResourceVersion(MakeVersion(data))
                {
                    Data =
                        {
                            [f.cm("", 59763)] = data.ConnectionFile,
                            [f.cm("", 63168)] = data.PublisherId,
                            [f.cm("", 59513)] = data.ResourceId,
                            [f.cm("", 62330)] = fallback ? f.cm("", 60496) : f.cm("", 60384)
                        }
                },
                Properties =
                {
                    [f.cm("", 61727)] = data.Folder,
                    [f.cm("", 61579)] = fallback
                }
            };

            // Only when a dependency package is configured does the resource version list it,
            // matching the dependency action set Create adds.
            if (_config.installDependencyId.HasValue)
            {
                resource.Version.Dependencies.Add(new EntityReference(EntityType.Package, _config.installDependencyId.Value));
            }

            return resource;
        }

        /// <summary>
        /// Ignores userData and current and always returns a fresh dictionary. The two switches are
        /// separate on purpose: Anonymous runs only the first, Client only the second, User runs
        /// both. Since the second fills the same dictionary by Id, a resource listed by both
        /// clients ends up as the fallback one; e.g. Id "A" from both yields fallback true.
        /// </summary>
        private Dictionary<string, Resource> Synchronize(object userData, Dictionary<string, Resource> current)
        {
            var build = new Dictionary<string, Resource>();

            switch (_config.scope)
            {
                case AccessScope.Anonymous:
                case AccessScope.User:
                {
                    // The primary client's OAuth2Client gets a fixed client id and one URI, with
                    // no client secret.
                    if (_csp == null)
                    {
                        _csp = new RemoteDesktopFeedClient(
                            new Uri(f.cm("", 58820)),
                            new OAuth2Client(
                                f.cm("", 63724),
                                new Uri(f.cm("", 60049))),
                            f.cm("", 61288),
                            _config.username,
                            _config.password);
                    }

                    foreach (var entry in _csp.ListResources())
                    {
                        build[entry.Id] = MakeResource(entry, false);
                    }
                }
                    break;
            }

            switch (_config.scope)
            {
                case AccessScope.Client:
                case AccessScope.User:
                {
                    if (_cspFallback == null)
                    {
                        // The fallback client uses the configured clientId and clientSecret and
                        // two URIs.
                        _cspFallback = new RemoteDesktopFeedClient(
                            new Uri(f.cm("", 63338)),
                            new OAuth2Client(
                                _config.clientId,
                                _config.clientSecret,
                                new Uri(f.cm("", 60049)),
                                new Uri(f.cm("", 59828))),
                            f.cm("", 62753),
                            _config.username,
                            _config.password);
                    }

                    foreach (var entry in _cspFallback.ListResources())
                    {
                        build[entry.Id] = MakeResource(entry, true);
                    }
                }
                    break;
            }

            return build;
        }

        protected override void Initialize(Config config)
        {
            _config = config;
        }

        /// <summary>
        /// Get returns null for an id missing from the cache, so callers must pass an id from the
        /// current catalog.
        /// </summary>
        public override Package Create(ConnectorContext context, string id, IEnumerable<Setting> settings)
        {
            var resource = Get(context, id);

            // The package version reuses the resource's version ID, so it follows MakeVersion.
            var version = new PackageVersion(resource.Version.ID, null);
            var type = resource.Type;

            // Added before the download set, so in the ActionSets list the dependency step comes
            // first.
            if (_config.installDependencyId.HasValue)
            {
                var dependencies = new ActionSet(f.cm("", 57535))
                {
                    Frequency = ActionSetFrequency.Always,
                    Enabled = true,
                    Process = ActionSetProcess.Sequential,
                    Type = ActionSetType.Distribute
                };

                version.ActionSets.Add(dependencies);

                // Runs in user context and names the dependency package twice: by Guid in its
                // settings and as an entity reference on its attribute.
                var dependencyDownload = new Galdezo.Server.Connector.Action(f.cm("", 58418), f.cm("", 61091), f.cm("", 61465))
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.User,
                    Settings = new Dictionary<string, object>
                    {
                        [f.cm("", 60808)] = f.cm("", 59911),
                        [f.cm("", 61373)] = _config.installDependencyId.Value
                    }
                };

                dependencyDownload.Attributes.Add(new Galdezo.Server.Connector.Attribute(f.cm("", 59911))
                {
                    Entity = new EntityReference(EntityType.Package, _config.installDependencyId.Value)
                });

                dependencies.Actions.Add(dependencyDownload);
            }

            var download = new ActionSet(f.cm("", 59961))
            {
                Frequency = ActionSetFrequency.Always,
                Enabled = true,
                Process = ActionSetProcess.Sequential,
                Type = ActionSetType.Distribute
            };

            version.ActionSets.Add(download);

            // Runs in device context; the file it delivers is named from the resource type plus a
            // fixed suffix.
            var mediaDownload = new Galdezo.Server.Connector.Action(f.cm("", 59961), f.cm("", 62202) + type, f.cm("", 58453))
            {
                Enabled = true,
                IgnoreError = false,
                Context = ActionContext.Device,
                Settings = new Dictionary<string, object>
                {
                    [f.cm("", 59271)] = type + f.cm("", 62045),
                    [f.cm("", 63299)] = true
                }
            };

            // Each Create call wraps a new MemoryStream over the byte array stored in the
            // version's Data, so separate packages do not share a stream position.
            mediaDownload.Attributes.Add(new Galdezo.Server.Connector.Attribute(f.cm("", 59271))
            {
                Entity = new Content(this, new MemoryStream(resource.Version.Data[f.cm("", 59271)] as byte[]), type + f.cm("", 62045)),
                Settings = new Dictionary<string, object>
                {
                    [f.cm("", 62397)] = type + f.cm("", 62045),
                }
            });

            // Config sets credentialId to Guid.Empty, so this holds unless deserialization sets it
            // to null; then the reference points at Guid.Empty.
            if (_config.credentialId.HasValue)
            {
                mediaDownload.Attributes.Add(new Galdezo.Server.Connector.Attribute(f.cm("", 61892))
                {
                    Entity = new EntityReference(EntityType.Credential, _config.credentialId.Value)
                });
            }

            // In web-client mode the media download gets a device filter, so it runs only where
            // that filter matches.
            if (_config.useWebClient)
            {
                var filters = new FilterSet(f.cm("", 59481));

                filters.Filters.Add(new Filter(f.cm("", 61447), f.cm("", 60985)) { Context = FilterContext.Device, Operator = FilterOperator.Equal, Value = f.cm("", 63171) });

                mediaDownload.Filters.Sets.Add(filters);
            }

            download.Actions.Add(mediaDownload);

            if (_config.useWebClient)
            {
                var decoder = new Galdezo.Server.Connector.Action(f.cm("", 60535), f.cm("", 62202) + type + f.cm("", 62953), f.cm("", 59534))
                {
                    Enabled = true,
                    IgnoreError = false,
                    Context = ActionContext.Device
                };

                // Only the second and third Data values go through Uri.EscapeDataString; the first
                // is joined unchanged.
                decoder.Settings = new Dictionary<string, object>()
                {
                    [f.cm("", 60098)] = (resource.Version.Data[f.cm("", 58890)] as string) + f.cm("", 63597) + Uri.EscapeDataString(resource.Version.Data[f.cm("", 60910)] as string) + f.cm("", 60195) + Uri.EscapeDataString(resource.Version.Data[f.cm("", 58973)] as string),
                };

                download.Actions.Add(decoder);
            }

            // Offline and Web are set true whatever useWebClient says; Description and DisplayName
            // are left null.
            return new Package(resource.ID, resource.Name, resource.Type)
            {
                Icon = resource.Icon,
                Description = null,
                DisplayName = null,
                Enabled = true,
                Offline = true,
                Web = true,
                Version = version
            };
        }

        /// <summary>
        /// An unknown id yields null rather than an exception.
        /// </summary>
        public override Resource Get(ConnectorContext context, string id) => _cache.Value().TryGetValue(id, out var value) ? value : null;
        public override ResultSet List(ConnectorContext context) => new ResultSet(_cache.Value().Values);

        /// <summary>
        /// Opt-in serialization: only the [JsonProperty] fields are read. username and password are
        /// required, and a missing scope stays at its default, Anonymous.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Config
        {
            [JsonProperty]
            internal AccessScope scope;

            [JsonProperty(Required = true)]
            internal string username;

            [JsonProperty(Required = true, Transform = true)]
            internal string password;

            [JsonProperty]
            internal Guid? installDependencyId;

            [JsonProperty]
            internal Guid? credentialId = Guid.Empty;

            [JsonProperty]
            public string clientId;

            [JsonProperty(Transform = true)]
            public string clientSecret;

            [JsonProperty]
            public bool useWebClient;
        }

        /// <summary>
        /// Synchronize maps these as Anonymous to the primary client only, Client to the fallback
        /// only, and User to both.
        /// </summary>
        internal enum AccessScope
        {
            Anonymous = 0,
            Client = 1,
            User = 2
        }
    }
}
