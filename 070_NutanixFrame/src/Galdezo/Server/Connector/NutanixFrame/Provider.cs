/*
 * A pull connector that lists remote resources through a ContentClient, keeps them in a refreshing
 * cache and turns one of them into an installable package. Initialize must run first: it stores
 * the config that the lazily created client and the cache refresh both read. On refresh,
 * synchronize asks the client for entries filtered by the type flags and converts each one into a
 * Resource. Get and List only read the cache, and Create builds dependency and launch action sets
 * from a cached Resource.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Server.Connector;
using Attribute = Galdezo.Server.Connector.Attribute;

namespace Galdezo.Server.Connector.NutanixFrame
{
	public class Provider : ConnectorPull<Provider.Config>
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class Config
		{
			[JsonProperty(Required = true)]
			internal string clientId;

			[JsonProperty(Required = true, Transform = true)]
			internal string clientSecret;

			[JsonProperty]
			internal List<int> types;

			[JsonProperty]
			internal Guid? installDependencyId;

			[JsonProperty]
			internal int webClientBrowser;

			[JsonProperty]
			internal bool needAuthSession = true;

			[JsonProperty]
			internal bool useNativeClient = true;

			[JsonProperty]
			internal bool useWebClient = true;
		}

		private static readonly byte[] packageIcon;

		private static readonly byte[] resourceIcon;

		private readonly CacheSynchronizer<Dictionary<string, Resource>> cache;

		private Config _config;

		private ContentClient _client;

		/// <summary>
		/// Set when config.types contains 1 and passed with application to GetCacheEntries; both
		/// stay false when types is null.
		/// </summary>
		private bool all;

		private bool application;

		public override bool UseQuery => false;

		public override FeatureFlags Features => FeatureFlags.IsPull | FeatureFlags.NotifySync;

		internal ContentClient Client
		{
			// The client is built on first use from the stored credentials, so reading it before
			// Initialize has set _config throws a NullReferenceException.
			get
			{
				if (_client == null)
				{
					_client = new ContentClient(_config.clientId, _config.clientSecret);
				}
				return _client;
			}
		}

		public Provider()
		{
			// The cache starts empty and calls synchronize to rebuild its contents; the numeric
			// arguments are passed through unchanged.
			cache = new CacheSynchronizer<Dictionary<string, Resource>>(null, synchronize, 5000, 60, 5000);
		}

		static Provider()
		{
			// Both bitmaps are converted to PNG bytes once and shared by every instance as
			// fallback icons.
			using (MemoryStream memoryStream = new MemoryStream())
			{
				Resources.PrimaryIcon.Save(memoryStream, ImageFormat.Png);
				memoryStream.Position = 0L;
				packageIcon = memoryStream.ToArray();
			}
			using (MemoryStream memoryStream2 = new MemoryStream())
			{
				Resources.SecondaryIcon.Save(memoryStream2, ImageFormat.Png);
				memoryStream2.Position = 0L;
				resourceIcon = memoryStream2.ToArray();
			}
		}

		private string createVersionIdentifier(ContentClient.CacheEntry entry)
		{
			// The version is derived only from the icon URL followed by the name, so a change to
			// any other entry field produces the same version.
			return CreateVersion(entry.IconUrl + entry.Name);
		}

		protected override void Initialize(Config config)
		{
			_config = config;
			if (config.types != null)
			{
				foreach (int type in config.types)
				{
					// Values other than 1 and 2 are ignored, and a list containing both sets both
					// flags.
					switch (type)
					{
						case 1:
							all = true;
							break;
						case 2:
							application = true;
							break;
					}
				}
			}
		}

		private Resource convertEntryToResource(ContentClient.CacheEntry entry)
		{
			byte[] icon = entry.IconBytes;
			if (icon == null || icon.Length == 0)
			{
				// Used only when the entry has no icon bytes: application frames get packageIcon,
				// and all other frame types get resourceIcon.
				icon = (ContentClient.ParseFrameType(entry.Details) != ContentClient.FrameType.Application) ? resourceIcon : packageIcon;
			}
			// The link is stored under "FQDN" in the version data, and Create later reads it back
			// to build both launch URLs.
			Resource resource = new Resource(entry.Id)
			{
				Name = entry.Name,
				Icon = icon,
				Type = entry.KindLabel,
				Version = new ResourceVersion(createVersionIdentifier(entry))
				{
					Data = 
					{
						["FQDN"] = entry.Link.ToString()
					}
				}
			};
			if (_config.installDependencyId.HasValue)
			{
				resource.Version.Dependencies.Add(new EntityReference(EntityType.Connector, _config.installDependencyId.Value));
			}
			return resource;
		}

		private Dictionary<string, Resource> synchronize(object sender, Dictionary<string, Resource> items)
		{
			// A new dictionary is built on every refresh and the items argument is ignored; if two
			// entries share an id, the later one wins.
			Dictionary<string, Resource> dictionary = new Dictionary<string, Resource>();
			foreach (ContentClient.CacheEntry entry in Client.GetCacheEntries(all, application))
			{
				dictionary[entry.Id] = convertEntryToResource(entry);
			}
			return dictionary;
		}

		public override Package Create(ConnectorContext context, string id, IEnumerable<Setting> settings)
		{
			// Get returns null for an id that is not cached, and reading resource.Version would
			// then throw, so the id must come from the current list.
			Resource resource = Get(context, id);
			PackageVersion packageVersion = new PackageVersion(resource.Version.ID, null);
			// The dependency set is added before the launch set, so it comes first in ActionSets
			// and runs against the configured connector.
			if (_config.installDependencyId.HasValue)
			{
				ActionSet dependencies = new ActionSet("Install Dependencies")
				{
					Frequency = ActionSetFrequency.OncePerDevice,
					Enabled = true,
					Process = ActionSetProcess.Sequential,
					Type = ActionSetType.Install
				};
				packageVersion.ActionSets.Add(dependencies);
				dependencies.Actions.Add(new Action("Dependency", "Install Dependency", "SetupDependency")
				{
					Enabled = true,
					IgnoreError = false,
					Context = ActionContext.Server,
					Settings = new Dictionary<string, object>
					{
						["ExecuteIn"] = "Connector",
						["Id"] = _config.installDependencyId.Value
					},
					Attributes = { new Attribute("Connector")
					{
						Entity = new EntityReference(EntityType.Connector, _config.installDependencyId.Value)
					} }
				});
			}
			ActionSet launch = new ActionSet("Install Resource")
			{
				Frequency = ActionSetFrequency.OncePerDevice,
				Enabled = true,
				Process = ActionSetProcess.Sequential,
				Type = ActionSetType.Launch
			};
			packageVersion.ActionSets.Add(launch);
			if (_config.useNativeClient)
			{
				Action nativeLaunch = new Action("Galdezo", "GaldezoShellStart: " + resource.Type, "TriggerLGSLAppStart")
				{
					Enabled = true,
					IgnoreError = false,
					Context = ActionContext.User,
					Settings = new Dictionary<string, object>
					{
						["ClientType"] = "native",
						["LaunchUrl"] = "NFWC://connectto/FQDN=" + (resource.Version.Data["FQDN"] as string) + "\r\nAppId=PluginInstalled"
					}
				};
				// When both clients are enabled, the native action is limited to client OS
				// versions below 6.3.9600, so on newer systems only the web action applies; with
				// the native client alone, no filter is added.
				if (_config.useWebClient)
				{
					nativeLaunch.Filters.Sets.Add(new FilterSet("OSIsClientR2")
					{
						Filters = {
							new Filter("ClientOSVersion", "ClientOSVersion")
							{
								Operator = FilterOperator.LessThan,
								Value = "6.3.9600.00000"
							}
						}
					});
				}
				launch.Actions.Add(nativeLaunch);
			}
			if (_config.useWebClient)
			{
				Action webLaunch = new Action("Install Resource", "GaldezoShellStart: " + resource.Type, "TriggerLGSLAppStart")
				{
					Enabled = true,
					IgnoreError = false,
					Context = ActionContext.User,
					Settings = new Dictionary<string, object>
					{
						["LaunchUrl"] = resource.Version.Data["FQDN"] as string,
						["UseBrowser"] = _config.webClientBrowser,
						["ShowAuthSession"] = _config.needAuthSession
					}
				};
				launch.Actions.Add(webLaunch);
			}
			return new Package(resource.ID, resource.Name, resource.Type)
			{
				Icon = resource.Icon,
				Description = null,
				DisplayName = null,
				Enabled = true,
				Offline = false,
				Web = true,
				Version = packageVersion
			};
		}

		public override Resource Get(ConnectorContext context, string id)
		{
			// A missing id yields null instead of an exception; the cache is read with its default
			// behaviour.
			if (!cache.Value(CacheBehavior.Default).TryGetValue(id, out Resource value))
			{
				return null;
			}
			return value;
		}

		public override ResultSet List(ConnectorContext context)
		{
			return new ResultSet(cache.Value(CacheBehavior.Default).Values);
		}
	}
}
