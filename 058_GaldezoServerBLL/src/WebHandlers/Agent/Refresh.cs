/*
 * Serves the agent refresh endpoint. It reads a JSON RefreshRequest, checks the agent version, the
 * access token and the zone license, and then either registers a new device (through a login or a
 * user session) or refreshes the one bound to the token. Request flags decide which parts of the
 * RefreshResponse are filled. For the device these are contexts, settings, deployments, variables,
 * events, credentials, a content token and recorded messages. For the user they are identity,
 * contexts, settings, teams, credential updates, events and workspace items. Every package that
 * deployments, events or items refer to is collected under a "packageId@stage" key, and
 * GetPackages expands that set with dependencies into Package3 descriptions drawn from a shared
 * per-package cache. The reply is JSON, gzip-compressed when the client accepts it, and any
 * exception becomes a logged fault reply with status 200.
 */
namespace Galdezo.Server.BLL.WebHandlers.Agent
{
    using global::System;
    using global::System.Net;
    using Galdezo.Json;
    using Galdezo.WebServer;
    using global::System.Collections.Generic;
    using Galdezo.Common;
    using Galdezo.DAL;
    using static Galdezo.API.Server.V2.Agent;
    using Galdezo.API.Server.V2;
    using Galdezo.API.Server.V2.Common;
    using Galdezo.Cache;
    using global::System.Linq;
    using Galdezo.Logger;
    using global::System.IO;
    using global::System.IO.Compression;
    using Package = Galdezo.Server.BLL.Package;
    using Device = Galdezo.Server.BLL.Device;
    using Session = Galdezo.Server.BLL.Session;
    using Connector = Galdezo.Server.BLL.Connector;
    using Credential = Galdezo.Server.BLL.Credential;
    using Context = Galdezo.Server.BLL.Context;
    using IdentitySource = Galdezo.Server.BLL.IdentitySource;
    using Database = Galdezo.Server.BLL.Database;
    using ActionSetType = Galdezo.API.Server.ActionSetType;
    using CredentialType = Galdezo.API.Server.CredentialType;
    using EntityAttributeType = Galdezo.API.Server.EntityAttributeType;
    using EntityType = Galdezo.API.Server.EntityType;
    using Version = global::System.Version;

	/// <summary>
	/// Handler for the /agent/refresh path. Its helpers are static and share only the static
	/// package3Caches, so all per-request state lives in locals of HandleRequest.
	/// </summary>
	public class Refresh : BLL.RequestHandler
    {
		/// <summary>Platform types as the agent's inventory reports them (ProductType WinNT: a desktop).</summary>
		private static class PackageType
		{
			/// <summary>
			/// Compared with platform.Type in GetPlatformFriendlyName and
			/// RefreshInventoryHelper.Create. Any other value gets a generic name there and is
			/// recorded as Workstation.
			/// </summary>
			internal const int Desktop = 0;
			internal const int Server = 1;
		}

		/// <summary>How a device asks to be registered.</summary>
		private enum RegisterType
		{
			/// <summary>
			/// Login is the only member, implicitly 0. Any other register type cast from the
			/// request is refused with AccessDenied in HandleRequest.
			/// </summary>
			Login
		}

		/// <summary>
		/// A request below this version is rejected with AccessDenied before the token or zone is
		/// checked.
		/// </summary>
		private static readonly Version minimumVersionRequired = new Version("5.0.9089.1000");
		/// <summary>
		/// From this version on, message timestamps are taken as UTC. Below it they are taken as
		/// local time and converted.
		/// </summary>
		private static readonly Version minimumVersionPackage2 = new Version("5.1.9170.1300");
		/// <summary>
		/// Clients at or above this pass true as the second argument of Workspace.Items.List.
		/// </summary>
		private static readonly Version minimumVersionPackage3 = new Version("6.0.9416.1100");
		/// <summary>
		/// Used only as the fixed client version of the RefreshHelper that builds the older cached
		/// Package3 variant.
		/// </summary>
		private static readonly Version minimumVersionInsight = new Version("5.1.9171.1034");
		private static readonly Version minimumVersionShortcut = new Version("5.1.9184.1138");
		/// <summary>
		/// Below this version, no event at or after PackageEvent.Cron is sent.
		/// </summary>
		private static readonly Version minimumVersionEvent_6002 = new Version("6.0.9546.1314");
		/// <summary>
		/// Clients at or above this get the second Package3 variant, events from
		/// PackageEvent.NetworkChange on, and version filters unchanged.
		/// </summary>
		private static readonly Version minimumVersionPackageEvent = new Version("6.1.10466.1851");

		/// <summary>
		/// One cache slot. It holds the package and snapshot object versions the entries were built
		/// from, two prebuilt Package3 variants (older and newer clients), and the dependency IDs.
		/// _lock serializes rebuilds of this slot only.
		/// </summary>
		private class Package3Cache
        {
			internal ulong packageVersion;
			internal ulong snapshotVersion;
			internal Package3 versionOne;
			internal Package3 versionTwo;
			internal Guid[] packageDependencies;
			internal object _lock = new object();
            internal Package3 Get(Version version)
            {
                // Example: a client at 6.1.10466.1851 or later gets versionTwo. A 6.0.9546.1314
                // client gets versionOne.
                if (version >= minimumVersionPackageEvent) { return versionTwo; } return versionOne;
            }
        }

		/// <summary>
		/// Four slots per package, indexed by GetPackage3CacheIndex, so each snapshot type of a
		/// package is cached on its own.
		/// </summary>
		private class Package3CacheSet
        {
			internal Package3CacheSet() { }
			internal Package3Cache[] caches = { new Package3Cache(), new Package3Cache(), new Package3Cache(), new Package3Cache() };
        }

		/// <summary>
		/// Keyed by package ID and shared by all requests, which is why each slot carries its own
		/// lock.
		/// </summary>
		private static readonly CacheDictionary<Guid, Package3CacheSet> package3Caches = new CacheDictionary<Guid, Package3CacheSet>(14400, true);
		/// <summary>
		/// Shared result for packages without dependencies, so a rebuild does not allocate an empty
		/// array each time.
		/// </summary>
		private static readonly Guid[] emptyGuid = new Guid[0];
		/// <summary>
		/// Returns the Package3 variant that fits the client version, together with the IDs of the
		/// packages the snapshot depends on. On a miss it builds both variants at once. A slot is
		/// reused only while the package ObjectVersion, the snapshot ObjectVersion and the cached
		/// snapshot ID all match, so any change to either object, or a different snapshot of the
		/// same type, forces a rebuild.
		/// </summary>
		private static Package3 GetPackage3(RefreshHelper refresh, Package package, PackageSnapshot snapshot, PackageSnapshotStage stage, out Guid[] dependencies)
        {
			int index = GetPackage3CacheIndex(snapshot.Type);
			var package3Cache = package3Caches.GetOrAdd(package.ID, () => new Package3CacheSet()).caches[index];
			// First check runs without the lock so that cache hits avoid contention.
			if (package3Cache.packageDependencies != null && package3Cache.versionOne != null && package.ObjectVersion == package3Cache.packageVersion && snapshot.ObjectVersion == package3Cache.snapshotVersion && snapshot.ID.Equals(package3Cache.versionOne.version.id)) { dependencies = package3Cache.packageDependencies; return package3Cache.Get(refresh.clientVersion); }
			// Checked again under the lock, so a request that waited while another one rebuilt the
			// slot reuses that result instead of rebuilding it.
			lock (package3Cache._lock) { if (package3Cache.packageDependencies != null && package3Cache.versionOne != null && package.ObjectVersion == package3Cache.packageVersion && snapshot.ObjectVersion == package3Cache.snapshotVersion && snapshot.ID.Equals(package3Cache.versionOne.version.id)) { dependencies = package3Cache.packageDependencies; return package3Cache.Get(refresh.clientVersion); }
				// Dependencies are collapsed into a set, so each ID appears once even if
				// GetPackageDependencies returns it more than once.
				HashSet<Guid> dependenciesSet = new HashSet<Guid>(); foreach (Package d in snapshot.GetPackageDependencies(true, CacheBehavior.Default)) { dependenciesSet.Add(d.ID); }
				// Both variants are built from fixed helper versions and CacheBehavior.Default,
				// not from the caller's helper, so the stored output does not depend on which
				// client triggered the rebuild. The stage passed by this caller is stored in both.
				package3Cache.packageVersion = package.ObjectVersion; package3Cache.snapshotVersion = snapshot.ObjectVersion; package3Cache.versionOne = CreatePackage3(new RefreshHelper(minimumVersionInsight), package, snapshot, stage, CacheBehavior.Default); package3Cache.versionTwo = CreatePackage3(new RefreshHelper(minimumVersionPackageEvent), package, snapshot, stage, CacheBehavior.Default); package3Cache.packageDependencies = dependencies = dependenciesSet.Count == 0 ? emptyGuid : dependenciesSet.ToArray(); return package3Cache.Get(refresh.clientVersion);
            }
        }

        /// <summary>
        /// Development gives 0, Test 1 and Acceptance 2. Every other snapshot type shares slot 3.
        /// </summary>
        private static int GetPackage3CacheIndex(PackageSnapshotType type)
        {
            switch (type)
            {
                case PackageSnapshotType.Development: return 0;
                case PackageSnapshotType.Test: return 1;
                case PackageSnapshotType.Acceptance: return 2;
            }

            return 3;
        }

        /// <summary>
        /// Binds the handler to /agent/refresh and turns on SessionCookie in the base handler.
        /// </summary>
        public Refresh() : base("/agent/refresh")
		{
			SessionCookie = true;
		}

		/// <summary>
		/// Returns platform.Name when it has text. Otherwise it builds a name from platform.Version
		/// and platform.Type, but only when platform.ID equals the one accepted value, compared
		/// without case; any other ID gives "Unknown". The version is parsed with System.Version,
		/// so a malformed string throws.
		/// </summary>
		private static string GetPlatformFriendlyName(Galdezo.API.Server.V2.Inventory.Platform platform)
		{
			switch (string.IsNullOrWhiteSpace(platform.Name))
			{
				case false: return platform.Name;
			}

			// Example: version 10.0.19044 with Type Desktop gives the Windows 10 21H2 name.
			// Version 10.0.22631 with Type Desktop hits the default case and, since 22631 is at
			// least 22000, gives "Microsoft Windows 11".
			Version version = new Version(platform.Version); switch (platform.ID.Equals("C.Win32NT@10.0", StringComparison.OrdinalIgnoreCase))
			{
				case true:
					switch (version.Major)
					{
						case 5:
							switch (version.Minor)
							{
								case 1: return "Microsoft Windows XP";
								case 2: return "Microsoft Windows Server 2003";
							}
							// An unmatched 5.x minor version breaks out to the generic major.minor
							// name at the end.
							break;
						case 6:
							switch (version.Minor)
							{
								// For 6.x, a Type that is neither Server nor Desktop gets the
								// generic major.minor name.
								case 0: return platform.Type == PackageType.Server ? "Microsoft Windows Server 2008" : platform.Type == PackageType.Desktop ? "Microsoft Windows Vista" : "Microsoft Windows " + version.ToString(2);
								case 1: return platform.Type == PackageType.Server ? "Microsoft Windows Server 2008 R2" : platform.Type == PackageType.Desktop ? "Microsoft Windows 7" : "Microsoft Windows " + version.ToString(2);
								case 2: return platform.Type == PackageType.Server ? "Microsoft Windows Server 2012" : platform.Type == PackageType.Desktop ? "Microsoft Windows 8" : "Microsoft Windows " + version.ToString(2);
								case 3: return platform.Type == PackageType.Server ? "Microsoft Windows Server 2012 R2" : platform.Type == PackageType.Desktop ? "Microsoft Windows 8.1" : "Microsoft Windows " + version.ToString(2);
							}
							break;
						case 10:
							switch (version.Minor)
							{
								case 0:
									switch (platform.Type)
									{
										case PackageType.Server:
											switch (version.Build)
											{
												case 14393: return "Microsoft Windows Server 2016";
												case 17763: return "Microsoft Windows Server 2019";
												case 18363: return "Microsoft Windows Server 1909";
												case 19041: return "Microsoft Windows Server 2019 20H1";
												case 19042: return "Microsoft Windows Server 20H2";
												// A server build without its own case gets no
												// release suffix.
												default: return "Microsoft Windows Server";
											}
										case PackageType.Desktop:
											switch (version.Build)
											{
												case 10240: return "Microsoft Windows 10 1507";
												case 10586: return "Microsoft Windows 10 1511";
												case 14393: return "Microsoft Windows 10 1607";
												case 15063: return "Microsoft Windows 10 1703";
												case 16299: return "Microsoft Windows 10 1709";
												case 17134: return "Microsoft Windows 10 1803";
												case 17763: return "Microsoft Windows 10 1809";
												case 18362: return "Microsoft Windows 10 1903";
												case 18363: return "Microsoft Windows 10 1909";
												case 19041: return "Microsoft Windows 10 2004";
												case 19042: return "Microsoft Windows 10 20H2";
												case 19043: return "Microsoft Windows 10 21H1";
												case 19044: return "Microsoft Windows 10 21H2";
												case 22000: return "Microsoft Windows 11 21H2";
												// A desktop build without its own case is named only
												// by whether it reaches 22000.
												default: if (version.Build >= 22000) { return "Microsoft Windows 11"; } return "Microsoft Windows 10";
											}
									}
									// A 10.0 platform whose Type is neither Server nor Desktop
									// breaks out and ends as "Microsoft Windows 10.0".
									break;
							}
							break;
					}
					break;
				default:
					return "Unknown";
			}

			// Reached by every version without a specific case. ToString(2) keeps only major and
			// minor, so 6.4.9000 gives "Microsoft Windows 6.4".
			return "Microsoft Windows " + version.ToString(2);
        }

        /// <summary>
        /// Copies one filter into the API shape. It lower-cases the type, which the version checks
        /// below depend on, and serializes Settings to JSON. Attributes stay empty and behavior is
        /// not consulted.
        /// </summary>
        private static Galdezo.API.Server.V2.Common.Filter GetFilter(RefreshHelper refresh, Galdezo.Server.BLL.Filter filter, CacheBehavior behavior)
		{
			Galdezo.API.Server.V2.Common.Filter f = new Galdezo.API.Server.V2.Common.Filter
			{
				attributes = new List<Galdezo.API.Server.V2.Common.EntityAttribute>(),
				@operator = (Galdezo.API.Server.FilterOperator)filter.Operator,
				type = filter.Type.ToLower(),
				value = filter.Value,
				data = JsonSerializer.ToString(filter.Settings),
			};

			// For clients older than minimumVersionPackageEvent, a c.version.eq, c.version.min or
			// c.version.max value that parses as a VersionRange is replaced by the range's
			// CommonBase. A value that does not parse is passed through unchanged.
			if (!refresh.clientVersionPackageEvents && (string.Equals(f.type, "c.version.eq") || string.Equals(f.type, "c.version.min") || string.Equals(f.type, "c.version.max")) && VersionRange.TryParse(f.value, out VersionRange requiredRange)) { f.value = requiredRange.CommonBase.ToString(); }

			return f;
		}

		/// <summary>
		/// A null collection yields operator 0 and an empty set list rather than null, so package,
		/// action set and action output always carries a Filters object.
		/// </summary>
		private static Galdezo.API.Server.V2.Common.Filters GetFilters(RefreshHelper refresh, FilterCollectionEntity filterCollection, CacheBehavior behavior)
		{
			Galdezo.API.Server.V2.Common.Filters f = new Galdezo.API.Server.V2.Common.Filters
			{
				@operator = (Galdezo.API.Server.FilterSetOperator)(filterCollection == null ? 0 : (byte)filterCollection.Operator),
				filterSets = new List<Galdezo.API.Server.V2.Common.FilterSet>()
			};

			if (filterCollection == null) { return f; }

			foreach (Galdezo.Server.BLL.FilterSet set in filterCollection.Sets.List(behavior, CacheAccess.Default))
			{
				Galdezo.API.Server.V2.Common.FilterSet cf = new Galdezo.API.Server.V2.Common.FilterSet
				{
					filters = new List<Galdezo.API.Server.V2.Common.Filter>()
				};
				foreach (Galdezo.Server.BLL.Filter filter in set.Filters.List(behavior, CacheAccess.Default)) { cf.filters.Add(GetFilter(refresh, filter, behavior)); }
				// Sets with no filters are dropped, so the client never receives an empty set.
				if (cf.filters.Count > 0) { f.filterSets.Add(cf); }
			}

			return f;
		}

		/// <summary>
		/// Maps each attribute's link, by its runtime type, to an attribute type, a link ID and a
		/// small entity dictionary with a name or file details. A null or unrecognized link gets
		/// type None with no link or entity.
		/// </summary>
		private static List<Galdezo.API.Server.V2.Common.EntityAttribute> GetAttributes(RefreshHelper refresh, IEnumerable<Galdezo.Server.BLL.EntityAttribute> entityAttributes)
        {
			List<Galdezo.API.Server.V2.Common.EntityAttribute> attributes = new List<Galdezo.API.Server.V2.Common.EntityAttribute>();
			foreach (var entityAttribute in entityAttributes)
			{
				Galdezo.API.Server.V2.Common.EntityAttribute a = new Galdezo.API.Server.V2.Common.EntityAttribute
				{
					data = entityAttribute.Settings,
					name = entityAttribute.ID
				};

				switch (entityAttribute.Link)
				{
					case Connector connector:
						a.type = EntityAttributeType.Connector;
						a.link = connector.ID;
						a.entity = new Dictionary<string, object>
							{
								{ "name", connector.Name }
							};
						break;
					case Galdezo.Server.BLL.Content content:
						a.type = EntityAttributeType.Content;
						a.link = content.ID;
						a.entity = new Dictionary<string, object>
							{
								{ "filename", content.Filename },
								{ "hash", content.Hash },
								{ "size", content.Size }
							};
						break;
					case Credential credential:
						a.type = EntityAttributeType.Credential;
						a.link = credential.ID;
						a.entity = new Dictionary<string, object>
							{
								{ "name", credential.Name },
							};
						break;
					case Context context:
						a.type = EntityAttributeType.Context;
						a.link = context.ID;
						a.entity = new Dictionary<string, object>
							{
								{ "name", context.Name }
							};
						break;
					case Package package:
						a.type = EntityAttributeType.Package;
						a.link = package.ID;
						a.entity = new Dictionary<string, object>
							{
								{ "name", package.Name }
							};
						break;
					default:
						a.type = EntityAttributeType.None;
						break;
				}

				attributes.Add(a);
			}

			return attributes;
        }

		/// <summary>
		/// Copies the actions into a list and orders them by Position. List.Sort is not stable, so
		/// actions with equal positions may come out in any order.
		/// </summary>
		private static IEnumerable<Galdezo.Server.BLL.Action> GetActions(IEnumerable<Galdezo.Server.BLL.Action> actions)
		{
			List<Galdezo.Server.BLL.Action> list = actions.ToList();
			list.Sort((a, b) => a.Position.CompareTo(b.Position));
			return list;
		}

		/// <summary>
		/// Same ordering as GetActions, applied to action sets. Equal positions have no fixed
		/// order.
		/// </summary>
		private static IEnumerable<Galdezo.Server.BLL.ActionSet> GetActionSets(IEnumerable<Galdezo.Server.BLL.ActionSet> actionSets)
		{
			List<Galdezo.Server.BLL.ActionSet> list = actionSets.ToList();
			list.Sort((a, b) => a.Position.CompareTo(b.Position));
			return list;
		}

		/// <summary>
		/// A null logo gives null, so items, teams and tags without an icon send null.
		/// </summary>
		private static Galdezo.API.Server.V2.Common.Content GetContent(RefreshHelper refresh, Galdezo.Server.BLL.Content logo)
        {
			if (logo == null) { return null; } return new Galdezo.API.Server.V2.Common.Content
			{
				id = logo.ID,
				filename = logo.Filename,
				hash = logo.Hash,
				size = logo.Size
			};
        }

		/// <summary>
		/// Casts the entity type numerically, so the two enums must keep matching numbers.
		/// </summary>
		private static Galdezo.API.Server.V2.Common.Entity GetEntity(RefreshHelper refresh, EntityRef entity)
        {
			return new Galdezo.API.Server.V2.Common.Entity
			{
				id = entity.ID,
				type = (Galdezo.API.Server.EntityType)entity.Type
			};
        }

		/// <summary>
		/// The snapshot stage is cast numerically into PackageSnapshotStage.
		/// </summary>
		private static RefreshWorkspaceItemSnapshotResponse GetSnapshot(RefreshHelper refresh, PackageSnapshotSummary snapshot)
        {
			return new RefreshWorkspaceItemSnapshotResponse
			{
				id = snapshot.ID,
				name = snapshot.Name,
				createdAt = snapshot.CreatedAt,
				stage = (PackageSnapshotStage)snapshot.Stage,
				version = snapshot.Version,
			};
        }

		/// <summary>
		/// Expands the packages keyed "id@stage" breadth-first. Each round converts the current
		/// keys to Package3 and queues the dependencies that are neither in the result nor already
		/// queued. The loop stops once a round queues nothing. A key enters the result at most
		/// once, so dependencies that point back still end the loop.
		/// </summary>
		private static List<Galdezo.API.Server.V2.Common.Package3> GetPackages(RefreshHelper refresh, EnvironmentContext environment, Dictionary<string, Package> initialPackages, CacheBehavior behavior)
        {
            Dictionary<string, Package> remainingPackages = new Dictionary<string, Package>(initialPackages);
			Dictionary<string, Galdezo.API.Server.V2.Common.Package3> resultPackages = new Dictionary<string, Package3>(initialPackages.Count);
			while (remainingPackages.Count > 0)
            {
                var followedPackages = new Dictionary<string, Package>(remainingPackages.Count);

                foreach (var kvp in remainingPackages)
                {
                    // A key is the Guid's default 36-character text, then "@", then the stage
                    // number, so Substring(37) is the number: "…@2" gives stage 2. A key in any
                    // other shape makes int.Parse throw and fails the whole request.
                    PackageEntitlementStage stage = (PackageEntitlementStage)(int.Parse(kvp.Key.Substring(37)));
                    // Launch-type packages always read the Development snapshot, but the stage
                    // from the key is the one reported for them.
                    bool launch = kvp.Value.Type?.Equals("Launch", StringComparison.OrdinalIgnoreCase) == true;
                    // A package without a snapshot for that stage is left out, and its
                    // dependencies are not followed.
                    var snapshot = kvp.Value.Snapshots.Get(launch ? PackageEntitlementStage.Development : stage, behavior, CacheAccess.Read); if (snapshot == null) { continue; }

                    var package3 = GetPackage3(refresh, kvp.Value, snapshot, (PackageSnapshotStage)(launch ? (PackageSnapshotType)stage : snapshot.Type), out var dependencies);
                    for (var i = 0; i < dependencies.Length; i++)
                    {
                        // Dependencies are looked up in the passed environment's zone. A package
                        // that is missing, or has no selectable snapshot for the same stage, is
                        // skipped.
                        var follow = ((EntitySet<Guid, Package>)environment.Zone.Packages).Get(environment, dependencies[i], behavior, CacheAccess.Read);
                        var followSnapshot = follow?.Snapshots.Select(environment, stage, behavior, CacheAccess.Read);
                        if (followSnapshot != null)
                        {
                            // The dependency's key uses the type of the snapshot actually
                            // selected, which may differ from the parent's stage.
                            var followKey = dependencies[i].ToString() + "@" + (int)followSnapshot.Type;
                            if (!resultPackages.ContainsKey(followKey) && !followedPackages.ContainsKey(followKey))
                            {
                                followedPackages.Add(followKey, follow);
                            }
                        }
                    }

                    // Dependencies are still queued when this key is already in the result; only
                    // the result entry is skipped.
                    if (resultPackages.ContainsKey(kvp.Key)) { continue; }
                    resultPackages.Add(kvp.Key, package3);
                }

                remainingPackages = followedPackages;
            }

            return resultPackages.Values.ToList();
        }

		/// <summary>
		/// Converts variables for the client. A plain variable sends its Value. A dynamic variable
		/// linked to a credential sends its path and a CredentialVariable link with an empty Value.
		/// Any other dynamic variable is evaluated on the server with GetValue.
		/// </summary>
		private static VariableSet GetVariableSet(RefreshHelper refresh, IEnumerable<Galdezo.Server.BLL.Variable> variables)
        {
			VariableSet vvset = new VariableSet();
			foreach (var variable in variables)
			{
				Galdezo.API.Server.V2.Common.Variable v = new Galdezo.API.Server.V2.Common.Variable
				{
					Key = variable.ID,
					Value = "",
					sensitive = variable.Sensitive
				};

				if (variable is VariableDynamic vd)
				{
					var r = vd.LinkRef;
					switch (r.Type)
					{
						case Galdezo.Server.Connector.EntityType.Credential:
							v.path = vd.Path;
							v.link = new Galdezo.API.Server.V2.Common.Entity
							{
								id = r.ID,
								type = EntityType.CredentialVariable
							};

							break;
						default:
							v.Value = vd.GetValue();
							break;
					}
				}
				else
				{
					v.Value = variable.Value;
				}

				vvset.variables.Add(v);
			}

			return vvset;
		}

		/// <summary>
		/// Builds the full API description of one package snapshot: package metadata and icon, the
		/// snapshot's variables and filters, and its enabled action sets in Position order, each
		/// holding its enabled actions in Position order. Disabled sets and actions are left out,
		/// not flagged. Package-level attributes stay empty.
		/// </summary>
		private static Package3 CreatePackage3(RefreshHelper refresh, Package package, PackageSnapshot snapshot, PackageSnapshotStage stage, CacheBehavior behavior)
        {
			Package3 package3 = new Package3
			{
				id = package.ID,
				version = new PackageVersion3
				{
					id = snapshot.ID,
					version = snapshot.Version,
					name = snapshot.Name
				},
				stage = stage,
				name = package.Name,
				displayName = package.DisplayName,
				icon = package.Icon == null ? null : new Galdezo.API.Server.V2.Common.Content
				{
					id = package.Icon.ID,
					filename = package.Icon.Filename,
					hash = package.Icon.Hash,
					size = package.Icon.Size
				},
				excerpt = package.Excerpt,
				description = package.Description,
				enabled = package.Enabled,
				offline = package.Offline,
				type = package.Type,
				attributes = new List<Galdezo.API.Server.V2.Common.EntityAttribute>(),
				variables = GetVariableSet(refresh, snapshot.Variables.List(false, behavior, CacheAccess.Default)),
				filters = GetFilters(refresh, snapshot.Filters, behavior),
				actionSets = new List<Galdezo.API.Server.V2.Common.ActionSet>(),
			};

			foreach (var actionSet in GetActionSets(snapshot.ActionSets.List(behavior, CacheAccess.Default)))
            {
				if (!actionSet.Enabled) { continue; }
				// ignoreError holds only for SequentialIgnoreError. singleAction depends on the
				// ActionSetProcess order: StopAtFirstEffectiveAction and every value after it
				// count.
				Galdezo.API.Server.V2.Common.ActionSet apiSet = new Galdezo.API.Server.V2.Common.ActionSet
				{
					id = actionSet.ID,
					name = actionSet.Name,
					type = GetActionSetType(refresh, actionSet.Type),
					collection = actionSet.Collection,
					actions = new List<Galdezo.API.Server.V2.Common.Action>(),
					frequency = (Galdezo.API.Server.ActionSetFrequency)actionSet.Frequency,
					ignoreError = actionSet.Process == ActionSetProcess.SequentialIgnoreError,
					singleAction = actionSet.Process >= ActionSetProcess.StopAtFirstEffectiveAction,
					attributes = GetAttributes(refresh, actionSet.Attributes.List(behavior, CacheAccess.Default)),
					filters = GetFilters(refresh, actionSet.Filters, behavior)
				};
				foreach (var action in GetActions(actionSet.Actions.List(behavior, CacheAccess.Default)))
				{
					// Disabled actions are left out, so the client only sees the enabled ones in
					// their set.
					if (!action.Enabled) { continue; }
					Galdezo.API.Server.V2.Common.Action acts = new Galdezo.API.Server.V2.Common.Action
					{
						actionId = action.ID,
						name = action.Name,
						type = action.Type,
						data = JsonSerializer.ToString(action.Settings),
						ignoreError = action.IgnoreErrors,
						context = (Galdezo.API.Server.ActionContext)action.Context,
						attributes = GetAttributes(refresh, action.Attributes.List(behavior, CacheAccess.Default)),
						filters = GetFilters(refresh, action.Filters, behavior)
					};
					apiSet.actions.Add(acts);
				}
				// A set whose actions are all disabled is still added, with an empty action list.
				package3.actionSets.Add(apiSet);
			}
			return package3;
        }

		/// <summary>
		/// The five named types are mapped explicitly. Any other value is cast by number, so the
		/// two enums must keep matching numbers for those values.
		/// </summary>
		private static ActionSetType GetActionSetType(RefreshHelper refresh, Galdezo.Server.Connector.ActionSetType type)
        {
			switch (type)
			{
				case Galdezo.Server.Connector.ActionSetType.Distribute: return ActionSetType.Distribute;
				case Galdezo.Server.Connector.ActionSetType.Install: return ActionSetType.Install;
				case Galdezo.Server.Connector.ActionSetType.Launch: return ActionSetType.Launch;
				case Galdezo.Server.Connector.ActionSetType.Uninstall: return ActionSetType.Uninstall;
				case Galdezo.Server.Connector.ActionSetType.Repair: return ActionSetType.Repair;
			}
			return (ActionSetType)type;
        }

		/// <summary>
		/// Returns true when this client cannot handle the event, and each refusal is logged at
		/// Debug. An event at or after Cron is refused below minimumVersionEvent_6002. An event at
		/// or after NetworkChange is refused below minimumVersionPackageEvent.
		/// </summary>
		private static bool PackageEventNotSupported(RefreshHelper refresh, PackageEvent @event)
        {
			if (@event >= PackageEvent.Cron && refresh.clientVersion < minimumVersionEvent_6002)
			{
				LogManager.Write(LogLevel.Debug, "Package event {0} is not supported by client {1}.", @event, refresh.clientVersion); return true;
			}

			if (@event >= PackageEvent.NetworkChange && refresh.clientVersion < minimumVersionPackageEvent)
			{
				LogManager.Write(LogLevel.Debug, "Package event {0} is not supported by client {1}.", @event, refresh.clientVersion); return true;
			}

			return false;
		}

		/// <summary>
		/// Linear duplicate check. It compares type, entity type, entity ID and the serialized data
		/// string exactly. Delay and order are ignored, so the same event with a different priority
		/// still counts as a duplicate.
		/// </summary>
		private static bool EventsContains(ICollection<RefreshEventResponse> events, RefreshEventResponse value)
        {
			foreach (RefreshEventResponse candidate in events)
            {
				if (candidate.type != value.type || candidate.entityType != value.entityType || !candidate.entityId.Equals(value.entityId)) { continue; }
				if (!string.Equals(candidate.data, value.data)) { continue; }
				return true;
			}
			return false;
        }

		/// <summary>
		/// Carries the client version into the builders. The package-event switch is computed once,
		/// in the constructor.
		/// </summary>
		private sealed class RefreshHelper
        {
			private readonly Version version; private readonly bool packageEvents;

			internal Version clientVersion => version;
			internal bool clientVersionPackageEvents => packageEvents;

			internal RefreshHelper(Version version)
            {
				this.version = version; this.packageEvents = version >= minimumVersionPackageEvent;
            }
        }

		/// <summary>
		/// Turns the agent's inventory into the device value objects. IP, subnet and versions go
		/// through Parse methods, so a malformed value throws and the refresh fails. Any
		/// architecture other than exactly "x64" (case-sensitive) is recorded as x86. ?? only tests
		/// for null, so an empty platform name is kept rather than replaced by
		/// GetPlatformFriendlyName. The agent entry is stamped with the current UTC time.
		/// </summary>
		internal class RefreshInventoryHelper
        {
            internal static RefreshInventoryHelper Create(Galdezo.API.Server.V2.Inventory.Inventory request)
            {
                return new RefreshInventoryHelper
                {
                    Name = request.Name,
                    Network = new DeviceNetwork(request.Network.FQDN, IPAddress.Parse(request.Network.IP), IPAddress.Parse(request.Network.Subnet), request.Network.MAC),
                    Platform = new DevicePlatform(DevicePlatformOS.Windows, request.Platform.Type == PackageType.Server ? DevicePlatformType.Server : DevicePlatformType.Workstation, request.Platform.Name ?? GetPlatformFriendlyName(request.Platform), Version.Parse(request.Platform.Version), request.Platform.Architecture.Equals("x64") ? DevicePlatformArchitecture.x64 : DevicePlatformArchitecture.x86, request.Platform.Language),
                    Agent = new DeviceAgent(Version.Parse(request.Agent.Version), DateTime.UtcNow),
                    Hardware = new DeviceHardware(request.Hardware.Manufacturer, request.Hardware.Model)
                };
			}
			
            private string machineName;
            internal string Name { get { return this.machineName; } set { this.machineName = value; } }
            private DeviceNetwork deviceNetwork;
            internal DeviceNetwork Network { get { return this.deviceNetwork; } set { this.deviceNetwork = value; } }
            private DevicePlatform devicePlatform;
            internal DevicePlatform Platform { get { return this.devicePlatform; } set { this.devicePlatform = value; } }
            private DeviceAgent deviceAgent;
            internal DeviceAgent Agent { get { return this.deviceAgent; } set { this.deviceAgent = value; } }
            private DeviceHardware deviceHardware;
            internal DeviceHardware Hardware { get { return this.deviceHardware; } set { this.deviceHardware = value; } }

			internal RefreshInventoryHelper() { }
		}

		/// <summary>
		/// The whole request runs inside one read cache scope. newlyLaunched collects keys for
		/// items launched by messages in this request, so that those items are not reported as new
		/// further down.
		/// </summary>
		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext environment)
		{
			var request = httpContext.Request;
			var response = httpContext.Response;

			var userEnvironment = (EnvironmentContext)null;
			var inventoryDevice = (Device)null;
            EnvironmentContextToken token = environment as EnvironmentContextToken;

            using (new CacheScope(CacheBehavior.Default, CacheAccess.Read, QueryOptions.None)) { HashSet<string> newlyLaunched = new HashSet<string>();
				try
				{
					var req = JsonSerializer.FromStream<RefreshRequest>(request.InputStream);
					
					// The checks run in a fixed order: a null body, then an unsupported version,
					// then a missing token, then an unavailable zone.
					if (req == null) { throw new FaultException(FaultCode.BadRequest, "Invalid request."); }
					if (req.version < minimumVersionRequired) { throw new FaultException(FaultCode.AccessDenied, "Agent version is not supported."); }
					if (token == null) { throw new FaultException(FaultCode.AccessDenied, "Access denied."); }

					var zone = token.Zone;
					// Only enabled zones whose license is in the Active or OverUsage state are
					// served.
					if (zone == null || !zone.Enabled || zone.License == null || (zone.License.State != GaldezoLicenseState.Active && zone.License.State != GaldezoLicenseState.OverUsage)) { throw new FaultException(FaultCode.AccessDenied, "Zone is not available."); }

					// The counters go up for every request that passes these checks, even if it
					// fails later.
					Database.Insights.AgentRefresh.Increment();
					zone.Insights.AgentRefresh.Increment();

					var res = new RefreshResponse { version = Database.ServerVersion };

					// The user session is read past the cache and kept only if it is a Workspace
					// session. Otherwise it is null, and any request carrying user data then fails
					// with "Invalid user session".
					Session userSession = req.user != null ? zone.Sessions.Get(req.user.sessionId, CacheBehavior.Bypass, CacheAccess.Read) : null;
					Session deviceSession = null;
					if (userSession == null || userSession.Type != Galdezo.Server.Connector.EntityType.Workspace) { userSession = null; }

					// The inventory is used only when it is present and the DeviceInventory flag
					// is set.
					RefreshInventoryHelper inventory = null; if (req.inventory != null && req.flags.HasFlag(RefreshFlags.DeviceInventory)) { inventory = RefreshInventoryHelper.Create(req.inventory); }
					RefreshHelper refresh = new RefreshHelper(req.version);
					// Registration path. It is taken when the token is not a device token or has
					// no device, and it needs an inventory with a device name.
					if (!(token.Token is AccessTokenDevice) || token.Device == null)
					{
						if (inventory == null) { throw new FaultException(FaultCode.DeviceRequired, "Device inventory is required."); }
						if (string.IsNullOrWhiteSpace(req.inventory.Name)) { throw new FaultException(FaultCode.BadRequest, "Device name is required."); }
						// Login registration authenticates the credentials under the System
						// environment. The user is used only to check the Register permission
						// through a token derived from it.
						if (req.flags.HasFlag(RefreshFlags.AgentRegister) && req.register != null)
						{
							if ((RegisterType)req.register.type == RegisterType.Login)
							{
								if (string.IsNullOrEmpty(req.register.username) || string.IsNullOrEmpty(req.register.password)) { throw new FaultException(FaultCode.AuthenticationFailed, "Invalid username or password."); }
								User user = null; using (new EnvironmentScope(EnvironmentContext.System))
								{
									user = zone.IdentitySources.Authenticate(Galdezo.Server.BLL.AuthenticationMethod.Login, req.register.username, req.register.password, false);
								}

								if (user == null) { throw new FaultException(FaultCode.AuthenticationFailed, "Invalid username or password."); }

								if (!EnvironmentContextToken.Create(token, user).Authorized(zone, typeof(Device), "Register")) { throw new FaultException(FaultCode.AccessDenied, "Not authorized to register devices."); }
							}
							else { throw new FaultException(FaultCode.AccessDenied, "Registration type is not supported."); }
						}
						else if (req.user != null)
						{
							// Registration through a user session requires that session to belong
							// to this zone and to hold the Register permission.
							if (userSession == null || !zone.ID.Equals(((Zone)userSession.Parent).ID)) { throw new FaultException(FaultCode.AccessDenied, "Invalid user session."); }
							if (!EnvironmentContextToken.Get(request, userSession, false, CacheBehavior.Bypass).Authorized(zone, typeof(Device), "Register")) { throw new FaultException(FaultCode.AccessDenied, "Not authorized to register devices."); }
						}
						else { throw new FaultException(FaultCode.DeviceRequired); }

						// Register receives the user session's identity when there is one. The new
						// device session is committed, and its ID is sent back as the session
						// cookie.
						inventoryDevice = zone.Devices.Register(inventory.Name, inventory.Network, inventory.Platform, inventory.Agent, inventory.Hardware, userSession?.Identity);
						deviceSession = zone.Sessions.Create(inventoryDevice); deviceSession.Commit();

						token.Update(inventoryDevice, deviceSession); response.SetCookie(new Cookie("session", deviceSession.ID.ToString(), "/"));
					}
					else
					{
						// Existing device. With an inventory, the device record is refreshed and
						// the token is updated without a new session. Without one, the
						// DeviceRegister flag updates the token; otherwise the current session is
						// only refreshed.
						if (inventory != null)
						{
							inventoryDevice = token.Device.Refresh(inventory.Name, inventory.Network, inventory.Platform, inventory.Agent, inventory.Hardware, userSession?.Identity); token.Update(inventoryDevice, null);
						}
						else
						{
							inventoryDevice = token.Device;
							if (req.flags.HasFlag(RefreshFlags.DeviceRegister)) { token.Update(inventoryDevice, null); }
							else { token.Session?.Refresh(); }
						}

						deviceSession = token.Session;
					}

					// When user data is present, a device session links the user session to the
					// device session, and the user environment is built from that link.
					DeviceSession assignmentSession = null;
					if (req.user != null)
					{
						if (userSession == null) { throw new FaultException(FaultCode.AccessDenied, "Invalid user session."); }

						assignmentSession = inventoryDevice.Sessions.Register(userSession.ID, deviceSession.ID, req.user.platformSessionId ?? 0, req.user.platformUsername, req.user.clientAddress, req.user.platformLanguage);
						userEnvironment = token.Create(userSession, assignmentSession);
						if (userEnvironment?.User == null) { throw new FaultException(FaultCode.AccessDenied, "Invalid user session."); }
					}
				
					// Packages to describe in packages3, keyed "packageId@stage". Deployments,
					// device events, user events and items add entries, and GetPackages later adds
					// their dependencies.
					Dictionary<string, Package> dep = new Dictionary<string, Package>(32);
					// Device data is gathered under the device token's environment.
					using (new EnvironmentScope(token))
					{
						res.device = new RefreshDeviceResponse
						{
							deviceId = token.Device.ID,
							zoneId = zone.ID
						};

						if (token.PrimaryContext != null) { res.device.primaryContext = new RefreshContextResponse { id = token.PrimaryContext.ID, name = token.PrimaryContext.Name }; }

						res.device.contexts = new List<RefreshContextResponse>();

						foreach (Context c in token.Contexts) { res.device.contexts.Add(new RefreshContextResponse { id = c.ID, name = c.Name }); }

						if (req.flags.HasFlag(RefreshFlags.DeviceSettings))
						{
							res.device.settings = new List<RefreshSetting>();
							foreach (Galdezo.Server.BLL.Setting setting in inventoryDevice.Settings.List(CacheBehavior.Default, CacheAccess.Read))
							{
								res.device.settings.Add(new RefreshSetting { id = setting.ID, value = setting.Value });
							}
						}

						if (req.flags.HasFlag(RefreshFlags.DeviceDeployments))
                        {
							res.device.deployments = new List<RefreshDeploymentResponse>();
							// Deployments are resolved past the cache.
							foreach (DeploymentItem deploy in DeploymentAssignments.Resolve(token, CacheBehavior.Bypass))
							{
								res.device.deployments.Add(new RefreshDeploymentResponse { name = deploy.Deployment.Name, description = deploy.Deployment.Description, packageId = deploy.Deployment.ID, stage = (Galdezo.API.Server.EntitlementPublishType)deploy.Stage });
								// Uses Add without a ContainsKey check, so two deployments that
								// resolve to the same package and stage make this throw.
								dep.Add(deploy.Package.ID + "@" + (int)deploy.Stage, deploy.Package);
							}
						}

						if (req.flags.HasFlag(RefreshFlags.DeviceVariables)) { res.device.variableSet = GetVariableSet(refresh, token.VariableSet); }
						
						if (req.flags.HasFlag(RefreshFlags.DeviceEvents))
						{
							res.device.events = new List<RefreshEventResponse>();
							foreach (PackageEntitlements.Summary p in PackageEntitlements.Summarize(token, CacheBehavior.Bypass))
							{
								if (p.Publish == 1) { continue; }

								if (PackageEventNotSupported(refresh, p.Type)) { continue; }
								// Packages are read with the elevated token. A disabled package,
								// or one with no snapshot for the entitled stage, sends no event.
								var package = Entities.Get<Package>(token.Elevated, p.ID, CacheBehavior.Default, CacheAccess.Read);
								if (package == null || !package.Enabled) { continue; }
								var packageSnapshot = package.Snapshots.Select(token.Elevated, p.Stage, CacheBehavior.Default, CacheAccess.Read);
								if (packageSnapshot == null) { continue; }
								// The data string holds the action type, snapshot type and path as
								// JSON. EventsContains compares this exact string, so user events
								// built the same way match device events.
								res.device.events.Add(new RefreshEventResponse { entityId = p.ID, entityType = EntityType.PackageEntitlement, delay = 0, type = (Galdezo.API.Server.EventType)p.Type, order = package.Priority, data = JsonSerializer.ToString(new Dictionary<string, object> { { "action", (int)GetActionSetType(refresh, p.ActionSet) }, { "type", (int)packageSnapshot.Type }, { "path", string.Equals(p.ShortcutID, "00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase) ? null : p.ShortcutID } }) });

								string key = package.ID + "@" + (int)packageSnapshot.Type;
								if (!dep.ContainsKey(key)) { dep.Add(key, package); }
							}

							// Ordered by package priority. List.Sort is not stable, so events with
							// equal priority have no fixed order.
							res.device.events.Sort((a, b) => a.order.CompareTo(b.order)); // sort
						}
						
						if (req.flags.HasFlag(RefreshFlags.DeviceCredentials))
						{
							res.device.credentials = new List<RefreshCredentialResponse>();
							// Credentials are listed elevated. Static ones send the password
							// encrypted for this zone and device, templates send no password, and
							// any other type is left out.
							foreach (Credential credential in zone.Credentials.List(token.Elevated, CacheBehavior.Bypass, CacheAccess.Default))
							{
								if (credential.Type == Galdezo.Server.BLL.CredentialType.Static)
								{
									res.device.credentials.Add(new RefreshCredentialResponse
									{
										credentialId = credential.ID,
										type = CredentialType.Static,
										name = credential.Name,
										requireUsername = false,
										customUsername = null,
										username = ((CredentialStatic)credential).Username,
										password = Encryption.Encrypt(zone.ID, token.Device.ID, ((CredentialStatic)credential).GetPassword())
									});
								}
								else if (credential is CredentialTemplate ci)
								{
									res.device.credentials.Add(new RefreshCredentialResponse
									{
										credentialId = ci.ID,
										type = CredentialType.Template,
										name = ci.Name,
										requireUsername = ci.RequireUsername,
										customUsername = null,
										username = ci.Username,
										password = null
									});
								}
							}
						}

						// Needs a device session: the new one on registration, otherwise the
						// token's current session.
						if (req.flags.HasFlag(RefreshFlags.DeviceContentToken) && deviceSession != null) { res.device.contentToken = zone.Tokens.AccessTokenDevice(deviceSession, 28800); }

						// Each recognized message type maps to an event type and a status, and
						// unknown types are skipped. All events are added to the zone in one call
						// after the loop.
						if (req.flags.HasFlag(RefreshFlags.DeviceMessages) && req.messages != null)
						{
							var events = new List<Galdezo.Server.BLL.Event>(req.messages.Count);
							foreach (var message in req.messages)
							{
								EventType type; EventStatus status; switch (message.type)
								{
									case "RegisterLaunch":
										type = EventType.LaunchPackage;
										status = EventStatus.Success;
										// Applies only with a user environment and at least two
										// entities. The key joins the workspace ID and both
										// entities in the format later checked against items. The
										// launch is deferred to the workspace item store, and a
										// Launched metric is counted for the first entity.
										if (userEnvironment != null && message.entities != null && message.entities.Count >= 2) { newlyLaunched.Add(string.Format("WorkspaceItemNew:{0}:{1}{2}", userEnvironment.Workspace.ID, message.entities[0], message.entities[1]));
											DAL.WorkspaceItems.DeferLaunched(userEnvironment.Workspace.ID, message.entities[0], message.entities[1], message.created);
											MetricCounter.Add(message.entities[0], MetricType.Launched, 1d);
										}
										break;
									case "RegisterLaunchFailed":
										type = EventType.LaunchPackage;
										status = EventStatus.Failed;
										break;
									case "RegisterInstall":
										type = EventType.InstallPackage;
										status = EventStatus.Success;
										break;
									case "RegisterInstallFailed":
										type = EventType.InstallPackage;
										status = EventStatus.Failed;
										break;
									case "RegisterDistribute":
										type = EventType.DistributePackage;
										status = EventStatus.Success;
										break;
									case "RegisterDistributeFailed":
										type = EventType.DistributePackage;
										status = EventStatus.Failed;
										break;
									case "RegisterUninstall":
										type = EventType.UninstallPackage;
										status = EventStatus.Success;
										break;
									case "RegisterUninstallFailed":
										type = EventType.UninstallPackage;
										status = EventStatus.Failed;
										break;
									case "RegisterRepair":
										type = EventType.RepairPackage;
										status = EventStatus.Success;
										break;
									case "RegisterRepairFailed":
										type = EventType.RepairPackage;
										status = EventStatus.Failed;
										break;
									default:
										continue;
								}
								// The target is the first entity, or null when there are none.
								Guid? entityId = message.entities != null && message.entities.Count > 0 ? message.entities[0] : new Guid?();
								// Clients from minimumVersionPackage2 on send UTC. Older ones send
								// local time, converted here with the server's local time zone.
								if (req.version >= minimumVersionPackage2) { message.created = DateTime.SpecifyKind(message.created, DateTimeKind.Utc); } else { message.created = DateTime.SpecifyKind(message.created, DateTimeKind.Local).ToUniversalTime(); }
								// When message.data has text, Details becomes a copy of
								// message.details (or a new dictionary) with a "message" entry
								// added. The request's own dictionary is not changed.
								events.Add(new Galdezo.Server.BLL.Event
								{
									SourceID = token.Device.ID,
									IdentityName = message.identity,
									Type = type,
									Status = status,
									TargetID = entityId,
									Details = string.IsNullOrEmpty(message.data) ? message.details : new Dictionary<string, object>(message.details ?? new Dictionary<string, object>()) { { "message", message.data } },
									CreatedAt = message.created
								});
							}
							zone.Events.Add(events);
						}
					}

					if (req.user != null)
					{
						// User data is gathered under the user environment.
						using (new EnvironmentScope(userEnvironment))
						{
							res.user = new RefreshUserResponse
							{
								identityInfo = new Galdezo.API.Server.V2.Common.Identity
								{
									ID = userEnvironment.User.ID,
									DisplayName = userEnvironment.User.DisplayName,
									Name = userEnvironment.User.Name,
									Type = IdentityType.User,
									Mail = userEnvironment.User.Mail,
								}
							};

							if (userEnvironment.PrimaryContext != null) { res.user.primaryContext = new RefreshContextResponse { id = userEnvironment.PrimaryContext.ID, name = userEnvironment.PrimaryContext.Name }; }

							res.user.contexts = new List<RefreshContextResponse>();

							foreach (Context c in userEnvironment.Contexts) { res.user.contexts.Add(new RefreshContextResponse { id = c.ID, name = c.Name }); }

							if (req.flags.HasFlag(RefreshFlags.UserVariables)) { res.user.variableSet = GetVariableSet(refresh, userEnvironment.VariableSet); }

							if (req.flags.HasFlag(RefreshFlags.UserSettings))
							{
								res.user.settings = new List<RefreshSetting>();
								foreach (Galdezo.Server.BLL.Setting setting in userEnvironment.Workspace.Settings.List(CacheBehavior.Default, CacheAccess.Read))
								{
									res.user.settings.Add(new RefreshSetting { id = setting.ID, value = setting.Value });
								}
							}

							if (req.flags.HasFlag(RefreshFlags.UserTeams))
							{
								res.user.teams = new List<ResponseUserTeam>();
								foreach (var team in userEnvironment.Workspace.Teams.List(CacheBehavior.Bypass, CacheAccess.Read))
								{
									res.user.teams.Add(new ResponseUserTeam
									{
										id = team.ID,
										icon = GetContent(refresh, team.Icon),
										name = team.Name,
										description = team.Description,
										updatable = team.Authorized(userEnvironment, "Update"),
										removable = team.Authorized(userEnvironment, "Remove")
									});
								}
							}

							if (req.user.credentials != null)
							{
								foreach (RefreshCredentialRequest credentialRequest in req.user.credentials)
								{
									// Only TemplateCache entries are applied. A null password
									// deletes a configured cached credential. Otherwise the custom
									// username (kept only when one is required) and the decrypted
									// password are stored and committed.
									if (credentialRequest.type == CredentialType.TemplateCache)
									{
										try
										{
											var credential = userEnvironment.Workspace.Credentials.Get(credentialRequest.credentialId, CacheBehavior.Bypass, CacheAccess.ReadWrite);
											if (credentialRequest.password == null)
											{
												if (credential.IsConfigured) { credential.Delete(userEnvironment); }
												continue;
											}
											credential.CustomUsername = credential.RequireUsername ? credentialRequest.customUsername : null;
											credential.Password = Encryption.Decrypt(zone.ID, token.Device.ID, credentialRequest.password);
											credential.Commit(userEnvironment);
										}
										catch (Exception ex)
										{
											// A failure affects only this credential. It is logged
											// at Debug, and the refresh goes on with the others.
											LogManager.Write(LogLevel.Debug, "RefreshCredentialOverride failed for credential {0} and user {1} on identity source {2}, {3}. {4}", credentialRequest.credentialId, userEnvironment.User.DisplayName, (userEnvironment.User.Parent as IdentitySource)?.Name, userEnvironment.User.Name, ex);
										}
									}
								}
							}

							// Cached credentials that are configured are sent with their password
							// encrypted for this zone and device.
							if (req.flags.HasFlag(RefreshFlags.UserCredentials))
							{
								res.user.credentials = new List<RefreshCredentialResponse>();
								foreach (var workspaceCredential in userEnvironment.Workspace.Credentials.List())
								{
									if (workspaceCredential.IsConfigured)
									{
										var cred = zone.Credentials.Get(userEnvironment.Elevated, workspaceCredential.ID, CacheBehavior.Bypass, CacheAccess.Read) as CredentialTemplate;
										// When the zone template verifies against the identity
										// source and the cached value fails Verify, the cached
										// credential is deleted and not sent. If the delete
										// throws, the error is swallowed and the credential is
										// still not sent.
										if (cred != null && cred.Verify == CredentialVerify.IdentitySource && !workspaceCredential.Verify(userEnvironment))
										{
											try { workspaceCredential.Delete(userEnvironment.Elevated); continue; }
											catch { continue; }
										}
										res.user.credentials.Add(new RefreshCredentialResponse
										{
											credentialId = workspaceCredential.ID,
											type = CredentialType.TemplateCache,
											name = workspaceCredential.Name,
											requireUsername = workspaceCredential.RequireUsername,
											customUsername = workspaceCredential.CustomUsername,
											username = workspaceCredential.GetUserName(userEnvironment.User),
											password = Encryption.Encrypt(zone.ID, token.Device.ID, workspaceCredential.GetPassword())
										});
									}
								}
							}

							Dictionary<string, WorkspaceItem> items = new Dictionary<string, WorkspaceItem>(32);
							Dictionary<Guid, Package> itemPackages = new Dictionary<Guid, Package>(32);
							// HasFlag with the combined value is true only when both UserEvents
							// and UserPackages are set.
							if (req.flags.HasFlag(RefreshFlags.UserEvents | RefreshFlags.UserPackages))
							{
								// Items are keyed by ID. itemPackages maps each ItemID to its
								// package for the event lookup below; a repeated ItemID keeps the
								// last package.
								foreach (var item in userEnvironment.Workspace.Items.List(userEnvironment, req.version >= minimumVersionPackage3, CacheBehavior.Bypass, CacheAccess.Read))
								{
									items.Add(item.ID, item);
									itemPackages[item.ItemID] = item.Entity;
								}
							}

							if (req.flags.HasFlag(RefreshFlags.UserEvents))
							{
								res.user.events = new List<RefreshEventResponse>();
								foreach (PackageEntitlements.Summary p in PackageEntitlements.Summarize(userEnvironment, CacheBehavior.Bypass))
								{
									if (PackageEventNotSupported(refresh, p.Type)) { continue; }

									// The package is taken from the workspace items first. Failing
									// that, the zone is read only for entitlements whose Publish
									// value is 3 or 0.
									Package package = null; if (itemPackages.TryGetValue(p.ID, out Package itemPackage)) { package = itemPackage; }
									else if (p.Publish == 3 || p.Publish == 0) { package = zone.Packages.Get(token.Elevated, p.ID, CacheBehavior.Default, CacheAccess.Read); }
									if (package == null || !package.Enabled) { continue; }
									PackageSnapshot packageSnapshot = package.Snapshots.Select(token.Elevated, p.Stage, CacheBehavior.Default, CacheAccess.Read);
									
									if (packageSnapshot == null) { continue; }
									
									var evt = new RefreshEventResponse { entityId = p.ID, entityType = EntityType.PackageEntitlement, delay = 0, type = (Galdezo.API.Server.EventType)p.Type, order = package.Priority, data = JsonSerializer.ToString(new Dictionary<string, object> { { "action", (int)GetActionSetType(refresh, p.ActionSet) }, { "type", (int)packageSnapshot.Type }, { "path", string.Equals(p.ShortcutID, "00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase) ? null : p.ShortcutID } }) };
									// An event identical to a device event is dropped, so it is
									// not sent twice.
									if (res.device?.events != null && EventsContains(res.device.events, evt)) { continue; }
									res.user.events.Add(evt);

									string key = package.ID + "@" + (int)packageSnapshot.Type;
									if (!dep.ContainsKey(key)) { dep.Add(key, package); }
								}

								res.user.events.Sort((a, b) => a.order.CompareTo(b.order)); // sort
							}

							if (req.flags.HasFlag(RefreshFlags.UserPackages))
							{
								// The auto-launch event type comes from a workspace setting. If
								// the client cannot handle that type, a fixed fallback event is
								// used instead.
								PackageEvent pkgEvent = userEnvironment.Workspace.Settings.GetValue<PackageEvent>("WorkspaceItemPackageEvent", CacheBehavior.Default);
								if (PackageEventNotSupported(refresh, pkgEvent)) { pkgEvent = PackageEvent.GaldezoLogon; }

								res.user.items = new List<RefreshWorkspaceItemResponse>();
								foreach (var item in items.Values)
								{
									Package package = item.Entity;
									if (package == null) { continue; }

									// Auto-launch events are added only when UserEvents produced a
									// list. They are appended after that list was sorted and are
									// not sorted again; their order value is the package priority
									// plus 10000.
									if (item.AutoLaunch && res.user.events != null)
									{
										var evt = new RefreshEventResponse { entityId = item.ItemID, entityType = EntityType.PackageEntitlement, delay = 0, order = 10000 + package.Priority, type = (Galdezo.API.Server.EventType)pkgEvent, data = JsonSerializer.ToString(new Dictionary<string, object> { { "action", (int)ActionSetType.Launch }, { "type", item.Snapshot.Stage }, { "path", item.Collection } }) };

										if (EventsContains(res.user.events, evt))
											continue;
										else if (res.device?.events != null && EventsContains(res.device.events, evt))
											continue;

										res.user.events.Add(evt);
									}
									
									// Each item's package is queued under its snapshot stage,
									// without checking whether the item produced an event.
									string key = package.ID + "@" + (int)item.Snapshot.Stage;
									if (!dep.ContainsKey(key)) { dep.Add(key, item.Entity); }

									RefreshWorkspaceItemResponse r = new RefreshWorkspaceItemResponse
									{
										id = item.ItemID,
										shortcutId = item.ShortcutName,
										collection = item.Collection,
										editable = item.Editable,
										removable = item.Authorized(userEnvironment, "Remove"),
										favorable = item.Authorized(userEnvironment, "Favorable"),
										autoLaunchable = item.Authorized(userEnvironment, "AutoLaunchable"),
										renamable = item.Authorized(userEnvironment, "Renamable"),
										updatable = item.Authorized(userEnvironment, "Update"),
										name = item.Name,
										altName = item.AlternativeName,
										type = item.Type,
										excerpt = item.Excerpt,
										description = item.Description,
										web = item.Web,
										offline = item.Offline,
										state = (int)item.State,
										favorite = item.Favorite,
										autoLaunch = item.AutoLaunch,
										icon = GetContent(refresh, item.Icon),
										rating = new RefreshWorkspaceItemRatingResponse
										{
											total = item.Rating.Total,
											personal = item.Rating.Personal,
										},
										snapshot = GetSnapshot(refresh, item.Snapshot),
										@new = item.New,
										position = item.Position,
										icons = new RefreshPackageIconsResponse
										{
											desktop = item.Icons.Desktop,
											startMenu = item.Icons.StartMenu,
											taskBar = item.Icons.Taskbar,
											workspace = item.Icons.Workspace,
										},
										source = GetEntity(refresh, item.Source),
										tags = new List<RefreshTagResponse>(),
										launchCount = item.LaunchCount,
										lastLaunch = item.LastLaunch,
										featured = item.Featured,
										createdAt = item.CreatedAt,
									};

									// Uses the same format string as the RegisterLaunch key. The
									// Count check skips the formatting when nothing was launched
									// in this request.
									if (r.@new && newlyLaunched.Count > 0 && newlyLaunched.Contains(string.Format("WorkspaceItemNew:{0}:{1}{2}", userEnvironment.Workspace.ID, item.ItemID, item.Snapshot))) { r.@new = false; }

									foreach (var tag in item.Tags.List(CacheBehavior.Bypass, CacheAccess.Read))
									{
										r.tags.Add(new RefreshTagResponse { id = tag.ID, color = tag.Color, description = tag.Description, name = tag.Name, icon = GetContent(refresh, tag.Icon) });
									}

									res.user.items.Add(r);
								}
							}
						}
					}

					// Runs after every section has added to dep, so the package descriptions cover
					// deployments, device events, user events and items. Packages and dependencies
					// are resolved elevated.
					using (var scope = new EnvironmentScope(token.Elevated))
					{
						res.packages3 = GetPackages(refresh, token.Elevated, dep, CacheBehavior.Default);
					}

					response.ContentType = "application/json";
					response.StatusCode = HttpStatusCode.OK;
					var outputStream = response.OutputStream;
					
					// Compresses only when Accept-Encoding mentions gzip. Disposing the GZipStream
					// writes its final block and closes the output stream.
					if (request.Headers.Get("Accept-Encoding")?.Contains("gzip") ?? false) {
						response.AddHeader("Content-Encoding", "gzip");
						outputStream = new GZipStream(outputStream, CompressionMode.Compress);
					}
					
					using (outputStream) { JsonSerializer.ToStream(res, outputStream); }
				}
				catch (Exception ex)
				{
					// The log names the device by FQDN, then by name, then by the remote address,
					// whichever is found first.
					LogManager.Write(LogLevel.Debug, "HandleRequest Refresh Failed. Device: {0}. {1}", inventoryDevice?.Network.FQDN ?? inventoryDevice?.Name ?? request.RemoteEndPoint.Address.ToString(), ex.ToString()); try
					{
						// Faults go out as JSON with status 200, so the agent reads errors from
						// the fault field. Any error while writing the fault is ignored.
						ResponseBase res = new ResponseBase
						{
							fault = new ResponseFault(ex)
						};
						response.ContentType = "application/json";
						response.StatusCode = HttpStatusCode.OK;
						JsonSerializer.ToStream(res, response.OutputStream);
					} catch { }
				}
				finally
				{
					// The response is always closed, and errors from closing are ignored.
					try { response.Close(); }
					catch { }
				}
			}
		}
	}
}
