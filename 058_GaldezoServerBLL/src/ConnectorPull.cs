/*
 * Pulls packages from a pull-type connector backend into the local catalog and keeps them in step
 * with it. GetPackage is the entry point: it restores the media selections saved on the package,
 * asks the provider for a package profile, creates or merges the local package, stores icons and
 * media, builds a snapshot, updates entitlements and purges old snapshots. The snapshot is built
 * by the SetPackage* helpers, which call ProcessAttributes to turn connector entity references
 * into local entities wrapped in ResolvedEntity. Progress is estimated up front by CalculateSize
 * and advanced in SIZEMULTIPLIER steps or content bytes as each part is written. Snapshot and
 * entitlement configuration is read from JSON in Initialize and written back in Flush.
 */
using System;
using Galdezo.Rest;
using Galdezo.Logger;
using Galdezo.Json;
using System.Collections.Generic;
using System.Security.Cryptography;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Server.DAL;
using Galdezo.Server.Connector;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Attribute = Galdezo.Server.Connector.Attribute;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Connector that reads from a backend of type Galdezo.Server.Connector.ConnectorPull; most
	/// queries go through GetProvider and fall back to null or empty results when the backend is of
	/// another type.
	/// </summary>
	public class ConnectorPull: Connector
	{
		#region Private Members
		/// <summary>
		/// Fixed progress weight of 327,680 units charged for each structural item (package, set,
		/// filter, attribute, shortcut, variable, media entry) and for content whose size is
		/// unknown. CalculateSize and the Progress.Increase calls must use the same weight so the
		/// running total lines up with Progress.Total.
		/// </summary>
		private const long SIZEMULTIPLIER = 1024 * 320;

		/// <summary>
		/// Sync profile settings this connector exposes, each with a key, a value type and two
		/// SyncProfileSettingTypeFlags values; the base class reads the array through
		/// SyncProfileDefinition.
		/// </summary>
		private static readonly SyncProfileSettingDefinition[] SyncProfileSettings =
		{
			new SyncProfileSettingDefinition<string>(@"publish.snapshot.name", SyncProfileSettingTypeFlags.Source, SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Source),
			new SyncProfileSettingDefinition<string>(@"publish.snapshot.description", SyncProfileSettingTypeFlags.Source, SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Source),
			new SyncProfileSettingDefinition<Guid>(@"publish.reviewer", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Source),
			new SyncProfileSettingDefinition<string>(@"publish.entitlement.static.identity", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<string>(@"publish.entitlement.static.icons.desktop", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<string>(@"publish.entitlement.static.icons.start-menu", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<string>(@"publish.entitlement.static.event.status", SyncProfileSettingTypeFlags.Source, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<string>(@"publish.entitlement.static.event.action", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Source),
			new SyncProfileSettingDefinition<string>(@"publish.entitlement.static.event.collection", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<bool>(@"source.entitlement.synchronize", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<bool>(@"source.entitlement.transform", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<bool>(@"source.entitlement.static", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<bool>(@"publish.entitlement.desktop.enabled", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<bool>(@"publish.entitlement.desktop.menu", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed),
			new SyncProfileSettingDefinition<bool>(@"publish.entitlement.start.menu", SyncProfileSettingTypeFlags.Target, SyncProfileSettingTypeFlags.Source | SyncProfileSettingTypeFlags.Target | SyncProfileSettingTypeFlags.Fixed)
		};

		/// <summary>
		/// Connector entity whose reference has already been looked up in the local zone. It keeps
		/// the connector-side EntityType from the base class and carries the matching local entity,
		/// which SetPackageAttributes, SetPackageFilters and SetPackageActionSets read back.
		/// </summary>
		protected class ResolvedEntity : Galdezo.Server.Connector.Entity
		{
			private readonly Entity<Guid> _entity;

			internal Entity<Guid> Entity => _entity;

			internal ResolvedEntity(Galdezo.Server.Connector.EntityType type, Entity<Guid> entity) : base(type)
			{
				_entity = entity;
			}
		}

		#endregion

		#region Public Members

		/// <summary>
		/// Gets or sets the catalog publishing configuration.
		/// </summary>
		/// <value>ConnectorCatalogPublishing.</value>
		[RestProperty]
		public ConnectorCatalogPublishing CatalogPublishing
		{
			get => preferences.catalogPublishing;
			set => preferences.catalogPublishing = value;
		}

		/// <summary>
		/// Helper for indicating 
		/// if the access to the package index
		/// can utilize the query endpoint.
		/// </summary>
		internal bool UseQuery => GetProvider()?.UseQuery ?? false;

        /// <summary>
        /// Gets the snapshot publishing configuration.
        /// </summary>
        /// <value>ConnectorSnapshots.</value>
        [RestProperty(Nullable = false)]
        public ConnectorSnapshots Snapshots
		{
			get => _snapshots;
			set => _snapshots = value;
		}

		/// <summary>
		/// Gets the entitlements configuration.
		/// </summary>
		/// <value>ConnectorEntitlements.</value>
		[RestProperty(Nullable = false)]
		public ConnectorEntitlements Entitlements
		{
			get => _entitlements;
			set => _entitlements = value;
		}

		/// <summary>
		/// The snapshots
		/// </summary>
		private ConnectorSnapshots _snapshots = new ConnectorSnapshots();

		/// <summary>
		/// The entitlements
		/// </summary>
		private ConnectorEntitlements _entitlements = new ConnectorEntitlements();

		/// <summary>
		/// Gets the packages.
		/// </summary>
		/// <value>The packages.</value>
		[RestProperty]
		public ConnectorPullPackages Packages => ConnectorPullPackages.Instance(data.ID);

		/// <summary>
		/// Resources cannot be set by the client until we figure out what and how to handle that correctly. Know the user can see the resources through this accessor.
		/// </summary>
		/// <returns>List of connector resources (e.g. packages, icons)</returns>
		[RestProperty]
		public Resources Resources { get; private set; }

		/// <summary>
		/// Gets the synchronize profile definition.
		/// </summary>
		/// <value>The sync profile definition.</value>
		protected override SyncProfileSettingDefinition[] SyncProfileDefinition => SyncProfileSettings;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public ConnectorPull()
		{

		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="row">The row from the database.</param>
		internal ConnectorPull(DAL.Connector row) : base(row)
		{
			// A database row can only become a ConnectorPull when its Direction is Pull; any other
			// direction throws.
			if ((ConnectorDirection)row.Direction != ConnectorDirection.Pull)
                throw new InvalidOperationException("");
        }

		#endregion

		#region Protected Methods

		/// <summary>
		/// Initialize connector from available data
		/// </summary>
		protected override void Initialize()
		{
			// The base must initialize first so that data holds the loaded row before its JSON
			// columns are read.
			base.Initialize();

			// An empty or null column yields default configuration rather than a parse attempt, so
			// new rows work without stored JSON.
			if (string.IsNullOrEmpty(data.Snapshots))
			{
				Snapshots = new ConnectorSnapshots();
			}
			else
			{
				Snapshots = JsonSerializer.FromString<ConnectorSnapshots>(data.Snapshots, System.Contract);
			}

			if (string.IsNullOrEmpty(data.Entitlements))
			{
				Entitlements = new ConnectorEntitlements();
			}
			else
			{
				Entitlements = JsonSerializer.FromString<ConnectorEntitlements>(data.Entitlements, System.Contract);
			}

			// Resources is built after the settings are in place and is given this connector.
			Resources = new Resources(this);
		}

		/// <summary>
		/// Writes the snapshot and entitlement configuration back into the row with the same
		/// System.Contract used by Initialize, so a Flush followed by Initialize round-trips the
		/// values.
		/// </summary>
		protected override void Flush()
		{
			base.Flush();
			data.Snapshots = JsonSerializer.ToString(Snapshots, System.Contract);
			data.Entitlements = JsonSerializer.ToString(Entitlements, System.Contract);
		}

		/// <summary>
		/// Gets the connector instance.
		/// </summary>
		/// <returns>The connector instance.</returns>
		protected Galdezo.Server.Connector.ConnectorPull GetProvider() => GetBackend() as Galdezo.Server.Connector.ConnectorPull;

		/// <summary>
		/// Gets the options.
		/// </summary>
		/// <returns>The options.</returns>
		/// <param name="context">Context.</param>
		/// <param name="id">The package ID to query options for.</param>
		internal OptionSet GetOptions(ConnectorContext context, string id) => GetProvider()?.Options(context, id);

		/// <summary>
		/// Gets the package.
		/// </summary>
		/// <returns>The package.</returns>
		/// <param name="context">Context.</param>
		/// <param name="id">The package identifier to query.</param>
		internal Galdezo.Server.Connector.Resource GetResource(ConnectorContext context, string id) => GetProvider()?.Get(context, id);

		/// <summary>
		/// Gets the packages.
		/// </summary>
		/// <returns>The packages.</returns>
		/// <param name="context">Context.</param>
		internal ResultSet GetResources(ConnectorContext context) => GetProvider()?.List(context) ?? new ResultSet();

		/// <summary>
		/// Gets the packages.
		/// </summary>
		/// <returns>The packages.</returns>
		/// <param name="context">Context.</param>
		/// <param name="skip">Number of packages to skip.</param>
		/// <param name="count">Number of packages to retrieve.</param>
		/// <param name="filters">Filter set to associate with the operation.</param>
		/// <param name="entitlements">Entitlements to query packages for.</param>
		/// <param name="sort">Sorting parameters.</param>
		internal ResultSet GetResources(ConnectorContext context, int skip, int count, QueryFilters filters, IEnumerable<string> entitlements, IList<QuerySort> sort) => GetProvider()?.List(context, skip, count, filters, entitlements, sort) ?? new ResultSet();

		/// <summary>
		/// Gets the updates.
		/// </summary>
		/// <returns>The updates.</returns>
		/// <param name="context">Context.</param>
		/// <param name="packages">The packages.</param>
		/// <param name="flags">Flags.</param>
		internal IEnumerable<ResourceSync> GetUpdates(ConnectorContext context, IEnumerable<PackageSync> packages, SynchronizeFlags flags) => GetProvider()?.Updates(context, packages, flags) ?? new ResourceSync[] { };

        /// <summary>
        /// Calculates a amount used based on an <see cref="Server.Connector.Filters"/> object.
        /// </summary>
        /// <param name="filters">The <see cref="Server.Connector.Filters"/> object.</param>
        private static long CalculateSize(Galdezo.Server.Connector.Filters filters)
		{
			// Total is the sum of one SIZEMULTIPLIER per set, filter and attribute, plus each
			// attribute's content size. For example, one set holding one filter with one attribute
			// that carries 1,000-byte content gives 327,680 × 3 + 1,000 = 984,040.
			var result = 0L;

			// A null filter collection contributes nothing, so packages or actions without filters
			// add zero.
			if (filters == null) return result;

			foreach (var i in filters.Sets)
			{
				result += SIZEMULTIPLIER;

				foreach (var j in i.Filters)
				{
					result += SIZEMULTIPLIER;

					foreach (var k in j.Attributes)
					{
						result += SIZEMULTIPLIER;

						// A Size of -1 marks content whose length is not known; it is charged one
						// SIZEMULTIPLIER instead, matching StoreContent, which adds SIZEMULTIPLIER
						// after storing such content.
						if (k.Entity is Galdezo.Server.Connector.Content b) result += b.Size != -1 ? b.Size : SIZEMULTIPLIER;
					}
				}
			}

			return result;
		}

        /// <summary>
        /// Calculates a amount used based on an <see cref="Server.Connector.Package"/> object.
        /// </summary>
        /// <param name="package">The <see cref="Server.Connector.Package"/> object.</param>
        private static long CalculateSize(Galdezo.Server.Connector.Package package)
		{
			// Starts with two SIZEMULTIPLIER units, which match the Progress.Increase made after
			// the package is upserted and the one made after the snapshot is created. A package
			// with no variables, shortcuts, action sets, filters or media therefore estimates to
			// 655,360.
			var result = SIZEMULTIPLIER;

			result += SIZEMULTIPLIER;

			// Only Variables2 entries are counted here, one unit each.
			foreach (var j in package.Version.Variables2)
			{
				result += SIZEMULTIPLIER;
			}

			foreach (var j in package.Version.Shortcuts)
			{
				result += SIZEMULTIPLIER;
			}

			foreach (var i in package.Version.ActionSets)
			{
				result += SIZEMULTIPLIER;

				foreach (var j in i.Actions)
				{
					result += SIZEMULTIPLIER;

					foreach (var k in j.Attributes)
					{
						result += SIZEMULTIPLIER;

						if (k.Entity is Galdezo.Server.Connector.Content b) result += b.Size != -1 ? b.Size : SIZEMULTIPLIER;
					}

					// Filters of each action are added through the filter overload, which returns
					// zero when they are null.
					result += CalculateSize(j.Filters);
				}
			}

			// Version-level filters are counted once more, after every action set.
			result += CalculateSize(package.Version.Filters);

			foreach (var i in package.Media)
			{
				result += SIZEMULTIPLIER;
				// Media content adds its Size as reported; media without content only adds the
				// entry's unit.
				if (i.Content != null) result += i.Content.Size;
			}

			// The result becomes context.Progress.Total before any work starts, so every later
			// Increase is measured against this estimate.
			return result;
		}

		/// <summary>
		/// Fetches the individual package from the connector implementation. All associated data is downloaded to the local cache and
		/// is ready for querying locally. The instances of each object are not retained from the fetch.
		/// </summary>
		/// <param name="context">The context which this transaction  occurs in.</param>
		/// <param name="packageName">The package  name to  query.</param>
		internal Galdezo.Server.BLL.Package GetPackage(ConnectorPackageContext context, string packageName = null)
        {
			// A package already on the context means this run updates an existing local package; a
			// null one means a new package may be created below.
			var package = context.Package;

			if (package != null)
            {
				// Media selections are rebuilt from the package only when the caller supplied none
				// or the stage asks for a restore.
				if (context.Settings == null || context.StoreMediaStage == StoreMediaStage.Restore)
                {
					var settings = new List<Galdezo.Server.Connector.Setting>();
					// Reads the PackageAttributes record that this method writes further down, so
					// the saved "media" list can be turned back into settings.
					var attribute = package.Attributes.Get(AttributeCategory.PackageAttributes, Cache.CacheBehavior.Default, Cache.CacheAccess.Read);

					if (attribute != null && attribute.Settings != null)
					{
						// Each saved entry is a dictionary with "id", "checked" and "value" keys,
						// the same keys written into the attribute below. "checked" holds a bool,
						// whose ToString gives "True" or "False", hence the case-insensitive
						// compare against "True".
						if (attribute.Settings.TryGetValue(@"media", out var value))
						{
							if (value is IEnumerable<object> values)
							{
								// The cast to Dictionary<string, object> in the foreach throws if
								// an element of the saved list has another type.
								foreach (Dictionary<string, object> setting in values)
								{
									settings.Add(new Galdezo.Server.Connector.Setting
									{
										ID = setting[@"id"].ToString(),
										Checked = setting[@"checked"].ToString().Equals(@"True", StringComparison.OrdinalIgnoreCase),
										Value = setting[@"value"]?.ToString(),
									});
								}
							}
						}

						// Finding the attribute moves the stage to Synchronize, so a Restore stage
						// is only kept when no attribute was found.
						context.StoreMediaStage = StoreMediaStage.Synchronize;
					}

					if (context.Settings == null) context.Settings = settings.ToArray();
					// A Restore with no saved attribute becomes Clear, which skips writing the
					// attribute, the entitlement update and the purge later on.
					if (context.StoreMediaStage == StoreMediaStage.Restore) context.StoreMediaStage = StoreMediaStage.Clear;
				}
            }

			// The provider builds the package profile from the context, connector ID and selected
			// settings; a missing provider and a null profile both end in InvalidDataException.
			var profile = GetProvider()?.Create(context, context.Connector.ID, context.Settings);

			if (profile == null) throw new InvalidDataException();

			// Progress total is the size estimate of the whole profile, computed before any
			// content is stored.
			context.Progress.Total = CalculateSize(profile);

            // Upsert the package based on if it exists yet.
            bool created = false;
            // A non-blank packageName overrides the profile name. The display name is derived from
            // this name before GetResourceUniqueName changes it, so lookups by name must go
            // through GetResourceUniqueName too, as ProcessAttributes does.
            var name = !string.IsNullOrWhiteSpace(packageName) ? packageName : profile.Name;
			var displayName = GetPackageDisplayName(profile, name);
			name = GetResourceUniqueName(name);

			if (package != null)
			{
				// Each field is passed through context.Merge with its "package.*" key, which
				// decides between the local value and the provider value. The name is merged only
				// when KeepName is set, and the icon is replaced only when its merge behavior is
				// Synchronize, because storing an icon adds new content.
				if (context.KeepName) package.Name = context.Merge(@"package.name", package.Name, name);
				if (context.GetMergeBehavior(@"package.icon") == MergeBehavior.Synchronize) package.Icon = StoreIcon(context, profile.Icon);
				package.DisplayName = context.Merge(@"package.displayName", package.DisplayName, displayName);
				package.Type = context.Merge(@"package.type", package.Type, profile.Type);
				package.Excerpt = context.Merge(@"package.excerpt", package.Excerpt, profile.Excerpt);
				package.Description = context.Merge(@"package.description", package.Description, profile.Description);
				package.Notes = context.Merge(@"package.notes", package.Notes, profile.Notes);
				package.Website = context.Merge(@"package.website", package.Website, profile.Website);
				package.Enabled = context.Merge(@"package.enabled", package.Enabled, profile.Enabled);
				package.Offline = context.Merge(@"package.offline", package.Offline, profile.Offline);
				package.Web = context.Merge(@"package.web", package.Web, profile.Web);
				package.Priority = context.Merge(@"package.priority", package.Priority, profile.Priority);
				package.AutoLaunchable = context.Merge(@"package.autoLaunchable", package.AutoLaunchable, profile.AutoLaunchable);
				package.Featured = context.Merge(@"package.featured", package.Featured, profile.Featured);
				package.Commit();
			}
			else
			{
               	// New packages start with an empty settings array so the loop that saves media
               	// selections has something to enumerate.
               	if (context.Settings == null)
					context.Settings = new Galdezo.Server.Connector.Setting[0];

				// If we haven't created an icon for the package yet, let's do that.
				var icon = StoreIcon(context, profile.Icon);

                try
                {
					package = new Galdezo.Server.BLL.Package
					{
						Icon = icon,
						Name = name,
						Type = profile.Type ?? context.Connector.Type,
						DisplayName = displayName,
                        Excerpt = profile.Excerpt,
                        Description = profile.Description,
                        Notes = profile.Notes,
						Website = profile.Website,
						Enabled = profile.Enabled,
						Offline = profile.Offline,
						Web = profile.Web,
						Priority = profile.Priority,
						AutoLaunchable = profile.AutoLaunchable,
						Featured = profile.Featured,
					};

					// Adding a package with a name that already exists raises
					// RestDuplicateResourceException, handled below.
					context.Zone.Packages.Add(package);
					context.Package = package;
					created = true;
				}
                catch (RestDuplicateResourceException)
                {
					// Outside the Create stage a duplicate name is treated as an update: the
					// existing package is loaded by name for writing, merged field by field and
					// put on the context. In the Create stage the duplicate is rethrown. created
					// stays false on this path, so a later failure does not delete the
					// pre-existing package.
					if (context.StorePackageStage != StorePackageStage.Create)
					{
						package = context.Zone.Packages.Get(name, Cache.CacheBehavior.Default, Cache.CacheAccess.ReadWrite);
						
						package.Name = context.Merge(@"package.name", package.Name, name);
						if (context.GetMergeBehavior(@"package.icon") == MergeBehavior.Synchronize) package.Icon = icon;
						package.DisplayName = context.Merge(@"package.displayName", package.DisplayName, displayName);
						package.Type = context.Merge(@"package.type", package.Type, profile.Type);
						package.Description = context.Merge(@"package.description", package.Description, profile.Description);
						package.Excerpt = context.Merge(@"package.excerpt", package.Excerpt, profile.Excerpt);
						package.Enabled = context.Merge(@"package.enabled", package.Enabled, profile.Enabled);
						package.Offline = context.Merge(@"package.offline", package.Offline, profile.Offline);
						package.Web = context.Merge(@"package.web", package.Web, profile.Web);
						package.Priority = context.Merge(@"package.priority", package.Priority, profile.Priority);
						package.AutoLaunchable = context.Merge(@"package.autoLaunchable", package.AutoLaunchable, profile.AutoLaunchable);
						package.Featured = context.Merge(@"package.featured", package.Featured, profile.Featured);
						package.Commit();

						context.Package = package;
					}
					else
                    {
						throw;
                    }
                }
            }

			// Matches the first of the two units counted at the start of CalculateSize for the
			// package itself.
			context.Progress.Increase(SIZEMULTIPLIER);

			try
			{
				// Records the provider package ID, version ID and connector ID together with the
				// current media selections, so the next run can restore the selections at the top
				// of this method. A Clear stage skips this and leaves the previous record as it
				// is.
				if (context.StoreMediaStage != StoreMediaStage.Clear)
                {
					var settings = new List<Dictionary<string, object>>();

					foreach (var setting in context.Settings)
					{
						settings.Add(
							new Dictionary<string, object>
							{
								{@"id", setting.ID},
								{@"checked", setting.Checked},
								{@"value", setting.Value},
							});
					}

					package.Attributes.Set(
						AttributeCategory.PackageAttributes,
						this,
						new Dictionary<string, object>
						{
							{@"id", profile.ID},
							{@"version", profile.Version.ID},
							{@"connector", profile.Version.ConnectorID},
							{@"connector.reload.action", true },
							{@"connector.reload.application", true },
							{@"connector.reload.service", true },
							{@"connector.synchronize", Entitlements != null && Entitlements.Enabled },
							{@"media", settings},
						},
						false);
                }

                // Media is synchronized only when the profile has media and the "package.media"
                // merge behavior is Synchronize.
                if (profile.Media != null && context.GetMergeBehavior(@"package.media") == MergeBehavior.Synchronize)
                    StoreMedia(context, profile.Media, package.Media);

				// After the package icon and media is synchronized we want to create the package version.
				if (context.StorePackageStage != StorePackageStage.Clean)
					CreatePackageSnapshot(context, package, profile);

				// If we are following snapshots then we want to notify and update entitlement events.
				if (context.StoreMediaStage != StoreMediaStage.Clear)
                {
					// Entitlements are updated only for connectors whose Method is Synchronize,
					// while snapshot purging runs for every method once the stage is not Clear.
					if (Method == ConnectorMethod.Synchronize)
						UpdateEntitlements(context, profile);

					PurgeSnapshots(package);
                }
			}
			catch
			{
				// Any failure after the upsert rolls back a package created in this call, then
				// rethrows the original exception. Errors from the delete are swallowed so they do
				// not hide the original one.
				try
				{
					// If something goes wrong during the synchronization process where this is the first time the package has been downloaded
					// we should roll back the changes to the packages collection.
					if (created) package.Delete();
				}
				catch
				{
					// Eat any rollback exceptions if we must.
				}

				// A bare throw keeps the original exception and stack trace for the caller.
				throw;
			}
			
			// Recipients collected on the context during the run get one mail, with the addresses
			// joined by CRLF and a subject built from the lower-cased connector Type.
			if (context.Recipients != null && context.Recipients.Length > 0)
			{
				SendMail(context, $@"The {Type.ToLower()} synchronization process encountered problems.", string.Join("\r\n", context.Recipients));
            }

			return package;
		}

		/// <summary>
		/// Converts package icon bytes into content manager content
		/// </summary>
		protected Content StoreIcon(ConnectorPackageContext context, byte[] input)
		{
			// A null icon from the provider gives a null Content, so callers assign null rather
			// than failing.
			if (input == null)
				return null;

			using (var m = new MemoryStream(input))
				return m != null ? context.Zone.Contents.Add(m, @"icon.png", 128, 128, null) : null;
		}

		/// <summary>
		/// Stores the content.
		/// </summary>
		/// <returns>The content.</returns>
		/// <param name="context">Context.</param>
		/// <param name="content">Content.</param>
		protected Content StoreContent(ConnectorPackageContext context, Galdezo.Server.Connector.Content content)
		{
			if (content == null)
				return null;

			// When the provider supplies both a hash and a known size, content already held in the
			// zone is reused instead of downloaded, and progress is credited the full size at
			// once.
			if (!string.IsNullOrEmpty(content.Hash) && content.Size != -1)
			{
				// Perform a check to see if we have matching content.
				var result = context.Zone.Contents.Resolve(ConvertBytes.ToByteArray(content.Hash), content.Size);

				if (result != null)
				{
					context.Progress.Increase(content.Size);
					return result;
				}
			}

			Stream stream;

			// A remote provider opens the content stream itself; otherwise the content object
			// yields its own stream from the context.
			if (GetProvider() is ConnectorPullRemote remote)
			{
				stream = remote.OpenContent(context, content);
			}
			else
			{
				stream = content.GetStream(context);
			}

			// With a known size, progress follows the bytes actually read. range holds the bytes
			// already credited, so each event adds only the difference. For example, events at 600
			// and 1,000 bytes add 600 and then 400.
			if (content.Size != -1)
			{
				var range = 0L;

				// Local function so the handler can update the captured range variable across
				// events.
				void handler(object s, MonitorStream.ProgressEventArgs e)
				{
					context.Progress.Increase(e.BytesProcessed - range);
					range = e.BytesProcessed;
				}

				stream = new MonitorStream(stream);
				(stream as MonitorStream).ReadProgressChanged += handler;
                var result = context.Zone.Contents.Add(stream, content.Filename, null);
				// Tops progress up to the declared size when the reads reported fewer bytes. For
				// example, a 1,000-byte item that reported 800 gets 200 more, so exactly
				// content.Size is credited in total, matching CalculateSize.
				if (range != content.Size) context.Progress.Increase(content.Size - range);
				return result;
			}

			// Content of unknown size is stored in one call and credited one SIZEMULTIPLIER
			// afterwards, the same weight CalculateSize gave it.
			var contents = context.Zone.Contents.Add(stream, content.Filename, null);
			context.Progress.Increase(SIZEMULTIPLIER);

			return contents;
		}

		/// <summary>
		/// Deletes old Cancelled and Production snapshots according to the retention settings;
		/// snapshots of other types are never touched or counted.
		/// </summary>
		internal void PurgeSnapshots(Galdezo.Server.BLL.Package package)
		{
			var retention = Snapshots.Retention;

			if (retention == null) return;
			// With neither a count nor an expiry set there is no rule to apply, so nothing is
			// deleted.
			if (!Snapshots.Retention.Count.HasValue &&
			    !Snapshots.Retention.Expires.HasValue)
				return;

			// Without an expiry the cutoff is DateTime.MaxValue, which no CreatedAt reaches, so
			// only the count decides. Expires is in hours before the current UTC time.
			var expiration = Snapshots.Retention.Expires.HasValue
				? DateTime.UtcNow.AddHours(-Snapshots.Retention.Expires.Value)
				: DateTime.MaxValue;

			// Without a count the value is 0, so no snapshot is kept by count and only the expiry
			// decides.
			var count = Snapshots.Retention.Count.GetValueOrDefault();

			var index = 0;

			// Walks the snapshot list in the reverse of the order List returns it, so which
			// snapshots fill the kept count depends on that order.
			foreach (var snapshot in package.Snapshots.List(Cache.CacheBehavior.Default, Cache.CacheAccess.Read).Reverse())
			{
				switch (snapshot.Type)
				{
					case PackageSnapshotType.Cancelled:
					case PackageSnapshotType.Production:
					{
						// A snapshot is kept if it is among the first count snapshots seen or was
						// created at or after the cutoff. For example, with Count 2 and Expires
						// 24, the first two are kept whatever their age, and a third is deleted
						// only if it is older than 24 hours.
						if (index++ < count || expiration <= snapshot.CreatedAt) continue;
						snapshot.Delete();
						break;
					}
				}
			}
		}

		/// <summary>
		/// Sets the package attributes.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="attributes">A sequence of attributes.</param>
		/// <param name="target">A container for attributes to be massaged.</param>
		private void SetPackageAttributes(ConnectorPackageContext context, IEnumerable<Galdezo.Server.Connector.Attribute> attributes, EntityAttributes target)
		{
			foreach (var i in attributes)
			{
				// Attributes that were not resolved by ProcessAttributes are set with a null
				// entity, keeping their name and settings.
				target.Set(i.Name, (i.Entity as ResolvedEntity)?.Entity, i.Settings, false);
				context.Progress.Increase(SIZEMULTIPLIER);
			}
		}

		/// <summary>
		/// Sets the package shortcuts.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="shortcuts">A sequence of shortcuts to add.</param>
		/// <param name="target">A container for shortcuts to be massaged.</param>
		/// <param name="existing">A container for previous shortcuts.</param>
		private void SetPackageShortcuts(ConnectorPackageContext context, Dictionary<string, Galdezo.Server.Connector.PackageShortcut> shortcuts, PackageShortcuts target, PackageShortcuts existing)
		{
			// Carries over locally added shortcuts, updates the connector-managed ones in place,
			// adds new ones and deletes managed shortcuts that the provider no longer lists.
			// Managed shortcuts are matched through XmlFile, which holds the provider shortcut ID.
			var previous = new Dictionary<string, PackageShortcut>();

			if (existing != null)
			{
				foreach (var i in existing.List())
				{
					// Only existing shortcuts that are not Managed and whose ID the provider does
					// not list are copied into the new target; they are marked Managed in the
					// copy.
					if (i.Managed || shortcuts.ContainsKey(i.ID)) continue;

					target.Add(new PackageShortcut
						  {
						  	ID = i.ID,
						  	Icon = i.Icon,
						  	Name = i.Name,
						  	Enabled = i.Enabled,
						  	Description = i.Description,
						  	Managed = true,
						  	XmlFile = i.XmlFile
						});
				}
			}

			// Indexes the target's shortcuts by XmlFile; the XmlFile values must be distinct
			// because Dictionary.Add throws on a repeated key.
			foreach (var i in target.List())
			{
				if (i.XmlFile == null) continue;
				previous.Add(i.XmlFile, i);
			}

			foreach (var i in shortcuts.Values)
			{
				// A provider shortcut whose ID matches a target XmlFile updates that shortcut. The
				// icon is stored again each time, but it is assigned only when its hash differs,
				// and Commit runs only when something changed.
				if (previous.TryGetValue(i.ID, out var j))
				{
					var dirty = false;
					var icon = StoreIcon(context, i.Icon);

					if (!string.Equals(icon?.Hash, j.Icon?.Hash))
					{
						j.Icon = icon;
						dirty = true;
					}

					if (!string.Equals(j.Name, i.Name) ||
					    !string.Equals(j.Description, i.Description) ||
					    j.Enabled != i.Enabled)
					{
						j.Name = i.Name;
						j.Enabled = i.Enabled;
						j.Description = i.Description;
						j.Managed = true;
						// Re-marks the shortcut as managed and keyed to the provider ID whenever
						// its visible fields change.
						j.XmlFile = i.ID;
						dirty = true;
					}

					if (dirty) j.Commit();
					context.Progress.Increase(SIZEMULTIPLIER);

					previous.Remove(i.ID);
				}
				else
				{
					j = new PackageShortcut
					{
						ID = i.ID,
						Icon = StoreIcon(context, i.Icon),
						Name = i.Name,
						Enabled = i.Enabled,
						Description = i.Description,
						Managed = true,
						XmlFile = i.ID,
					};

					target.Add(j);
					context.Progress.Increase(SIZEMULTIPLIER);
				}
			}

			// Whatever is left in previous was matched by no provider shortcut and is deleted.
			foreach (var i in previous.Values)
			{
				i.Delete();
			}
		}

		/// <summary>
		/// Sets the package filters.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="filters">The filters.</param>
		/// <param name="target">A container for matching filters.</param>
		private void SetPackageFilters(ConnectorPackageContext context, Galdezo.Server.Connector.Filters filters, FilterCollectionEntity target)
		{
			// Rebuilds filters from the connector model; every set, and each filter whose
			// attributes resolve, is added to target, with one progress unit apiece.
			foreach (var i in filters.Sets)
			{
				var l = new FilterSet
				{
				};

				target.Sets.Add(l);
				context.Progress.Increase(SIZEMULTIPLIER);

				foreach (var j in i.Filters)
				{
					var f = new Filter
					{
						Operator = (FilterOperator)j.Operator,
						Settings = j.Settings,
						Value = j.Value,
						Type = j.Type
					};

					List<Galdezo.Server.Connector.Attribute> attributes = null;

					// ProcessAttributes throws InvalidOperationException when a reference or name
					// cannot be found locally, and FailureBehavior decides what happens next.
					try
					{
						attributes = ProcessAttributes(context, j.Attributes);
					}
					catch (InvalidOperationException)
					{
						// Abort stops the whole pull by rethrowing.
						if (context.FailureBehavior == FailureBehavior.Abort)
							throw;

						// Remove rethrows unless the filter had no attributes or at least one of
						// them pointed at a package. For example, a filter that only references a
						// missing credential aborts the pull, while one that also references a
						// package is dropped.
						if (context.FailureBehavior == FailureBehavior.Remove)
						{
							var found = j.Attributes.Count == 0;

							foreach (var k in j.Attributes)
							{
								if (k.Entity?.Type == Galdezo.Server.Connector.EntityType.Package)
									found = true;
							}

							if (!found)
								throw;
						}

						// Under any behavior that does not rethrow, the filter is left out of the
						// set.
						continue;
					}

                    // A "Context" filter takes its value from the first resolved Context
                    // attribute, so the stored filter refers to the local context ID rather than
                    // the provider's value.
                    if (@"Context".Equals(f.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var k in attributes)
                        {
                            if (!(k.Entity is ResolvedEntity resolved) || resolved.Type != Galdezo.Server.Connector.EntityType.Context)
                                continue;

                            f.Value = resolved.Entity.ID.ToString();
                            break;
                        }
                    }

					// The filter is added before its attributes so that f.Attributes belongs to
					// the stored filter when SetPackageAttributes fills it.
					l.Filters.Add(f);
					context.Progress.Increase(SIZEMULTIPLIER);

					SetPackageAttributes(context, attributes, f.Attributes);
				}
			}
		}

		/// <summary>
		/// Sets the package action sets.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="actionSet">The action set.</param>
		/// <param name="target">A container for matching action sets.</param>
		private void SetPackageActionSets(ConnectorPackageContext context, Galdezo.Server.Connector.ActionSet actionSet, ActionSet target)
		{
			foreach (var i in actionSet.Actions)
			{
				// Action names are cut to their first 100 characters; the same limit is applied to
				// action set and snapshot names.
				var name = i.Name != null && i.Name.Length > 100 ? i.Name.Substring(0, 100) : i.Name;

				var h = new Action
				{
					Context = i.Context,
					Enabled = i.Enabled,
					Name = name,
					Settings = i.Settings,
					IgnoreErrors = i.IgnoreError,
					Type = i.Type,
				};

				List<Galdezo.Server.Connector.Attribute> attributes = null;

				try
				{
					attributes = ProcessAttributes(context, i.Attributes);
				}
				catch (InvalidOperationException)
				{
					if (context.FailureBehavior == FailureBehavior.Abort)
						throw;

					if (context.FailureBehavior == FailureBehavior.Remove)
                    {
						var found = i.Attributes.Count == 0;

						foreach (var j in i.Attributes)
						{
							if (j.Entity?.Type == Galdezo.Server.Connector.EntityType.Package)
								found = true;
						}

						if (!found)
							throw;
                    }

					continue;
				}

				// For these five action types, the "id" setting is overwritten with the ID of the
				// first resolved Package attribute; the compare ignores case. Settings is the
				// dictionary handed over by the provider action.
				if (@"control".Equals(h.Type, StringComparison.OrdinalIgnoreCase) ||
				    @"compliance".Equals(h.Type, StringComparison.OrdinalIgnoreCase) ||
				    @"detection".Equals(h.Type, StringComparison.OrdinalIgnoreCase) ||
				    @"evaluation".Equals(h.Type, StringComparison.OrdinalIgnoreCase) ||
				    @"measurement".Equals(h.Type, StringComparison.OrdinalIgnoreCase))
				{
					foreach (var j in attributes)
					{
						var l = j.Entity as ResolvedEntity;

						if (l == null || l.Type != Galdezo.Server.Connector.EntityType.Package) continue;
						h.Settings["id"] = l.Entity.ID;
						break;
					}
				}

				target.Actions.Add(h);
				context.Progress.Increase(SIZEMULTIPLIER);

				SetPackageAttributes(context, attributes, h.Attributes);

				// Actions without filters keep no filter collection; the rest get a new collection
				// rebuilt from the provider's filters.
				if (i.Filters == null)
					continue;

				// Since there is no identifier on each action on a connector we are opting to delete the whole set of 
				// filters each time.
				h.Filters = new FilterCollectionEntity
				{
					Operator = i.Filters.Operator == Galdezo.Server.Connector.FilterSetOperator.And ? FilterSetOperator.And : FilterSetOperator.Or,
				};

				SetPackageFilters(context, i.Filters, h.Filters);
			}
		}

		/// <summary>
		/// Sets the package action sets.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="actionSets">The action sets.</param>
		/// <param name="target">A container for matching action sets.</param>
		/// <param name="existing">A container for previous action sets.</param>
		private void SetPackageActionSets(ConnectorPackageContext context, IList<Galdezo.Server.Connector.ActionSet> actionSets, ActionSets target, ActionSets existing)
		{
			// sort ends up holding existing local ActionSet objects and incoming connector action
			// sets in their final order; the loop at the end creates a new target entry for every
			// item.
			List<object>  sort;

			if (existing != null)
			{
				var list = new List<ActionSet>(existing.List(Cache.CacheBehavior.Default, Cache.CacheAccess.Read));

				if (list.Count > 0)
				{
					sort = new List<object>(list.Count);

					// Existing sets are ordered by Position so that local sets keep their place
					// relative to the connector ones.
					list.Sort((a, b) => a.Position.CompareTo(b.Position));

					var start = -1;
					var j = 0;

					for (var i = 0; i < list.Count; i++)
					{
						var action = list[i];

						// A set without a ConnectorDescriptor attribute was not written by a
						// connector and stays where it is; a set with one marks a slot that the
						// next incoming set fills, in order.
						if (action.Attributes.Get(AttributeCategory.ConnectorDescriptor, Cache.CacheBehavior.Default, Cache.CacheAccess.Read) == null)
						{
							sort.Add(action);
							continue;
						}

						// start remembers the position of the last connector slot, so the incoming
						// sets left over are inserted right after it, or at the front when there
						// was no slot.
						start = i;

						// More connector slots than incoming sets means the extra slots are
						// dropped.
						if (j >= actionSets.Count)
							continue;

						sort.Add(actionSets[j++]);
					}

					// Example: existing [L1, C1, L2] with C1 connector-owned and incoming [A, B,
					// C] gives [L1, A, L2] after the loop, then B and C are inserted after A,
					// giving [L1, A, B, C, L2].
					while (j < actionSets.Count)
					{
						sort.Insert(++start, actionSets[j++]);
					}
				}
				else
				{
					sort = new List<object>(actionSets);
				}
			}
			else
			{
				sort = new List<object>(actionSets);
			}

			foreach (var item in sort)
			{
				// Local sets are copied into new entries, and CopyTemplate runs after Add.
				if (item is ActionSet set)
				{
					var name = set.Name != null && set.Name.Length > 100 ? set.Name.Substring(0, 100) : set.Name;

					var a = new ActionSet
					{
						Enabled = set.Enabled,
						Frequency = set.Frequency,
						Process = set.Process,
						Name = name,
						Collection = set.Collection,
						Type = set.Type,
					};

					target.Add(a);
					a.CopyTemplate(set);

					continue;
				}

				// Incoming connector sets get their enums cast from the connector model and a
				// ConnectorDescriptor holding the provider ID, which is what marks them as
				// connector slots on the next run.
				if ((item as Galdezo.Server.Connector.ActionSet) != null)
				{
					var action = (item as Galdezo.Server.Connector.ActionSet);

					var name = action.Name != null && action.Name.Length > 100 ? action.Name.Substring(0, 100) : action.Name;

					var a = new ActionSet
					{
						Enabled = action.Enabled,
						Frequency = (ActionSetFrequency)action.Frequency,
						Process = (ActionSetProcess)action.Process,
						Name = name,
						Collection = action.Collection,
						Type = (ActionSetType)action.Type,
					};

					target.Add(a);
					context.Progress.Increase(SIZEMULTIPLIER);

					a.Attributes.Set(AttributeCategory.ConnectorDescriptor, 
						this, 
						new Dictionary<string, object>
						{
							{@"id", action.ID },
						},
						false);

					// Filters.
					if (action.Filters != null)
					{
						a.Filters = new FilterCollectionEntity
						{
							Operator = action.Filters.Operator == Galdezo.Server.Connector.FilterSetOperator.And
								? FilterSetOperator.And
								: FilterSetOperator.Or,
						};

						SetPackageFilters(context, action.Filters, a.Filters);
					}

					// Actions are filled after the set's own filters, through the overload that
					// takes a single set.
					SetPackageActionSets(context, action, a);
				}
			}
		}

		/// <summary>
		/// Sets the package variables.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="variables">The variables.</param>
		/// <param name="target">A container for variables to be massaged.</param>
		/// <param name="existing">A container for previous variables.</param>
		private void SetPackageVariables(ConnectorPackageContext context, Dictionary<string, string> variables, Variables target, Variables existing = null)
		{ 
			// Static, non-inherited variables set locally are carried over when the provider no
			// longer lists them, with their original Sensitive flag.
			if (existing != null)
            {
				foreach (var i in ((EntitySet<string, Variable>)existing).List())
                {
					// Any variable the provider lists is skipped here and taken from the provider
					// below.
					if (!i.Inherited && i.Type == VariableType.Static && !variables.ContainsKey(i.ID))
						target.Set(i.ID, i.Value, i.Sensitive);
				}
            }

			// Every provider value is stored as not sensitive, one progress unit each.
			foreach (var i in variables)
			{
				target.Set(i.Key, i.Value, false);
				context.Progress.Increase(SIZEMULTIPLIER);
			}
		}

		/// <summary>
		/// Stores the media.
		/// </summary>
		/// <param name="context">Context.</param>
		/// <param name="media">Data.</param>
		/// <param name="target">Media.</param>
		private void StoreMedia(ConnectorPackageContext context, IReadOnlyList<Galdezo.Server.Connector.PackageMedia> media, PackageMediaCollection target)
		{
			// Updates media that carries a managedId in place, adds new media and deletes managed
			// media the provider dropped. Media with a null managedId is not indexed, so it is
			// neither updated nor deleted.
			var previous = new Dictionary<string, PackageMedia>();

			foreach (var i in target.List())
			{
				// managedId values must be distinct because Dictionary.Add throws on a repeated
				// key.
				if (i.managedId == null) continue;
				previous.Add(i.managedId, i);
			}

			foreach (var i in media)
			{
				if (previous.TryGetValue(i.ID, out var j))
				{
					var dirty = false;

					// Content is downloaded again only when the hash changes, which keeps the
					// number of StoreContent calls down for unchanged media.
					if (!string.Equals(i.Content?.Hash, j.Content?.Hash))
					{
						j.Content = StoreContent(context, i.Content);
						dirty = true;
					}

					// Url is copied only when the name, description or type differs.
					if (!string.Equals(j.Name, i.Name) ||
						!string.Equals(j.Description, i.Description) ||
						j.Type != (PackageMediaType)i.Type)
					{
						j.Name = i.Name;
						j.Description = i.Description;
						j.managedId = i.ID;
						j.Type = (PackageMediaType)i.Type;
						j.Url = i.Url;
						dirty = true;
					}

					if (dirty) j.Commit();
					context.Progress.Increase(SIZEMULTIPLIER);

					previous.Remove(i.ID);
				}
				else
				{
					j = new PackageMedia
					{
						Content = StoreContent(context, i.Content),
						Name = i.Name,
						Description = i.Description,
						managedId = i.ID,
						Type = (PackageMediaType)i.Type,
						Url = i.Url,
					};

					target.Add(j);
					context.Progress.Increase(SIZEMULTIPLIER);
				}
			}

			// Leftover entries were matched by no provider media and are deleted.
			foreach (var i in previous.Values)
			{
				i.Delete();
			}
		}

		/// <summary>
		/// Sets the package variables.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="variables">The variables.</param>
		/// <param name="target">A container for variables to be massaged.</param>
		/// <param name="existing">A container for previous variables.</param>
		private void SetPackageVariables(ConnectorPackageContext context, Dictionary<string, Galdezo.Server.Connector.Variable> variables, Variables target, Variables existing = null)
		{
			// Same carry-over of local static variables as the string overload.
			if (existing != null)
			{
				foreach (var i in ((EntitySet<string, Variable>)existing).List())
                {
					if (!i.Inherited && i.Type == VariableType.Static && !variables.ContainsKey(i.ID))
						target.Set(i.ID, i.Value, i.Sensitive);
				}
			}

			foreach (var i in variables)
			{
				// Only Static provider variables are stored, using the provider's Sensitive flag;
				// no progress is added here, unlike the string overload.
				if (i.Value.Type != Galdezo.Server.Connector.VariableType.Static) continue;
				target.Set(i.Key, i.Value.Value, i.Value.Sensitive);
			}
		}

		/// <summary>
		/// Sets the package version.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="version">The package version.</param>
		/// <param name="target">A container for the package version to be massaged.</param>
		/// <param name="existing">A container for the previous package version.</param>
		private void SetPackageVersion(ConnectorPackageContext context, Galdezo.Server.Connector.PackageVersion version, PackageSnapshot target, PackageSnapshot existing)
		{
			// Version Properties
			var versionProperties = target.Attributes.Set(AttributeCategory.PackageInstance, this, new Dictionary<string, object>
			{
				{@"version", version.ID},
				{@"connector", version.ConnectorID },
            }, false);

			// Variables.
			if (version.Variables2.Count > 0)
			{
				// Variables2 wins whenever it has entries; the plain string dictionary is used
				// only when Variables2 is empty, which matches CalculateSize counting only
				// Variables2.
				SetPackageVariables(context, version.Variables2, target.Variables, existing?.Variables);
			}
			else
			{
				// The filter operator set next is And when either the provider filters or the
				// previous snapshot's filters use And; shortcuts, filters and action sets are then
				// filled in that order.
				SetPackageVariables(context, version.Variables, target.Variables, existing?.Variables);
			}

			// Filters.
			target.Filters = new FilterCollectionEntity
			{
				Operator = version.Filters?.Operator == Galdezo.Server.Connector.FilterSetOperator.And || existing?.Filters?.Operator == FilterSetOperator.And ? FilterSetOperator.And : FilterSetOperator.Or,
			};

			// Shortcuts.
			SetPackageShortcuts(context, version.Shortcuts, target.Shortcuts, existing?.Shortcuts);

			// Filters.
			SetPackageFilters(context, version.Filters, target.Filters);

			// Action Sets.
			SetPackageActionSets(context, version.ActionSets, target.ActionSets, existing?.ActionSets);
		}

		/// <summary>
		/// Adds a new snapshot to the package and fills it from the provider version. In the Update
		/// stage the current Development snapshot is passed as the previous one, so local
		/// shortcuts, variables and action sets are carried over; other stages start from nothing.
		/// </summary>
		private PackageSnapshot CreatePackageSnapshot(ConnectorPackageContext context, Package package, Galdezo.Server.Connector.Package profile)
		{
			PackageSnapshot snapshot = null;

			switch (context.StorePackageStage)
			{
				case StorePackageStage.Update:
					snapshot = package.Snapshots.Get(PackageEntitlementStage.Development, Cache.CacheBehavior.Default, Cache.CacheAccess.ReadWrite);
					break;
			}

			var version = profile.Version;

			// Names longer than 100 characters are cut to 100, and an empty name is stored as
			// null.
			var name = version.Name != null && version.Name.Length > 100
				? version.Name.Substring(0, 100)
				: !string.IsNullOrEmpty(version.Name) ? version.Name : null;

			var created = new PackageSnapshot
			{
				Name = name,
				Description = version.Description,
			};

			package.Snapshots.Add(created);

			// The snapshot is added to the package before it is filled, so its child collections
			// belong to a stored snapshot.
			SetPackageVersion(context, version, created, snapshot);

			// A snapshot aimed at any stage other than Development is published straight away with
			// the same name and description.
			if (context.DestinationStage != PackageEntitlementStage.Development)
			{
				created.Publish(context.DestinationStage, name, version.Description);
			}

			context.Progress.Increase(SIZEMULTIPLIER);

			return created;
		}

		/// <summary>
		/// Copies a statically configured entitlement; override_ replaces its configured identity
		/// when given.
		/// </summary>
		private PackageEntitlement CreateEntitlement(ConnectorPackageContext context, ConnectorEntitlementStatic input, string override_ = null)
		{
			return new PackageEntitlement(override_ ?? input.Identity)
			{
				Stage = input.Stage,
				Approver = input.Approver,
				Publish = input.Publish,
				Icons = input.Icons,
				Events = input.Events,
			};
		}

		/// <summary>
		/// Builds an entitlement from a provider entitlement, mapping the stage through
		/// GetEntitlementStage and casting publish and event enums to the local types.
		/// </summary>
		private PackageEntitlement CreateEntitlement(ConnectorPackageContext context, Galdezo.Server.Connector.Entitlement input, string override_ = null)
		{
			var result = new PackageEntitlement(override_ ?? input.Identity.ID)
			{
				Stage = GetEntitlementStage(input.Stage),
				Approver = input.Approver,
				Publish = (PackageEntitlementPublish)input.Publish,
			};

			result.Icons.Desktop = input.Icons.Desktop;
			result.Icons.StartMenu = input.Icons.StartMenu;
			result.Icons.Taskbar = input.Icons.Taskbar;

			var events = new List<PackageEntitlementEvent>();

			foreach (var i in input.Events)
            {
				events.Add(new PackageEntitlementEvent
                {
					ActionSet = (ActionSetType)i.ActionSet,
					Collection = i.Collection,
					Type = (PackageEvent)i.Type
                });
            }

			result.Events = events.ToArray();

			return result;
		}

		/// <summary>
		/// Builds an entitlement through a transform rule: the rule's regex is matched against the
		/// provider identity, and transform.Result is parsed with the match groups as variables to
		/// produce the new identity.
		/// </summary>
		private PackageEntitlement CreateEntitlement(ConnectorPackageContext context, ConnectorEntitlementTransform transform, Galdezo.Server.Connector.Entitlement input)
		{
			// Regex.Match does not throw on a failed match; its groups then hold empty values.
			// Callers check IsMatch first, and a malformed pattern throws, which
			// UpdateEntitlements catches.
			var match = Regex.Match(input.Identity.ID, transform.Regex);
			var set = new VariableSet();

			// Both "context" and "resource" are set to the connector name before the group
			// variables are added.
			set.Set(@"context", context.Connector.Name);
			set.Set(@"resource", context.Connector.Name);

			// Group variables are named by index. For example, the pattern "^CN=(\w+)" on
			// "CN=Sales" sets "0" to "CN=Sales" and "1" to "Sales".
			for (var j = 0; j < match.Groups.Count; j++)
			{
				set.Set(j.ToString(), match.Groups[j].Value);
			}

			var result = CreateEntitlement(context, input, set.Parse(transform.Result));

			// Rule values that are not null override the values taken from the provider
			// entitlement.
			if (transform.Approver != null)
				result.Approver = transform.Approver.Value;

			if (transform.Publish != null)
				result.Publish = transform.Publish.Value;

			if (transform.Stage != null)
				result.Stage = transform.Stage.Value;

			if (transform.Icons != null)
				result.Icons = transform.Icons;

			if (transform.Events != null)
				result.Events = transform.Events;

			return result;
		}

		/// <summary>
		/// Writes managed entitlements on the context package from the provider, the transform
		/// rules and the static list, then deletes managed entitlements that none of these produced
		/// in this run.
		/// </summary>
		internal void UpdateEntitlements(ConnectorPackageContext context, Galdezo.Server.Connector.Package profile)
		{
			// With entitlements disabled nothing is written or deleted, so existing managed
			// entitlements stay as they are.
			if (!Entitlements.Enabled) return;

			var entitlements = context.Package.Entitlements;
			var updates = new List<string>();

			// Synchronize.
			if (Entitlements.Synchronize)
			{
				Logger.LogManager.Write(LogLevel.Debug, @"Synchronizing provider entitlements to local catalog.");

				foreach (var j in profile.Entitlements)
				{
					// Provider entitlements with a blank identity ID are skipped.
					if (string.IsNullOrWhiteSpace(j.Identity.ID)) continue;

					Logger.LogManager.Write(LogLevel.Debug, @"Processing provider entitlement: {0}", j.Identity.Name ?? j.Identity.ID);

					PackageEntitlement entitlement = null;
					Entity<Guid> resource = null;

					// Group identities are looked up among zone contexts and device identities
					// among zone collections, both by the identity's name; other identity types
					// have no local lookup.
					switch (j.Identity.Type)
					{
						// Group entitlement.
						case Galdezo.Server.Connector.IdentityType.Group:
							resource = context.Zone.Contexts.Get(j.Identity.Name, Cache.CacheBehavior.Valid, Cache.CacheAccess.Read);
							break;

						// Computer entitlement.
						case Galdezo.Server.Connector.IdentityType.Device:
							resource = context.Zone.Collections.Get(j.Identity.Name, Cache.CacheBehavior.Valid, Cache.CacheAccess.Read);
							break;
					}

					// If it exists locally we want to automatically create a transformed entitlement for it.
					if (resource != null)
					{
						// When a local match exists, the identity is built by appending the local
						// resource ID to the fixed prefix, and transform rules are not tried.
						entitlement = CreateEntitlement(context, j, $@"00000000-0000-0000-0000-{resource.ID}");
					}
					// If transforms are enabled we want to perform one on this package entitlement.
					else if (Entitlements.Transform)
					{
						// Rules are tried in order; the first one that matches and builds without
						// an exception wins. A rule that throws is logged and the next one is
						// tried. If no rule applies, entitlement stays null and the provider
						// entitlement is skipped.
						foreach (var k in Entitlements.Transforms)
						{
							if (!Regex.IsMatch(j.Identity.ID, k.Regex))
							{
								Logger.LogManager.Write(LogLevel.Debug, @"Skipping provider entitlement transform rule '{0}' for {1}.", k.Name, j.Identity.Name ?? j.Identity.ID);
								continue;
							}

							Logger.LogManager.Write(LogLevel.Debug, @"Applying provider entitlement transform rule '{0}' for {1}.", k.Name, j.Identity.Name ?? j.Identity.ID);

							try
							{
								entitlement = CreateEntitlement(context, k, j);
							}
							catch (Exception e)
							{
								Logger.LogManager.Write(LogLevel.Debug, @"Failed applying provider entitlement transform rule '{0}' for {1}: {2}", k.Name, j.Identity.Name ?? j.Identity.ID, e.ToString());
								continue;
							}

							if (entitlement == null)
								break;

							Logger.LogManager.Write(LogLevel.Debug, @"Applied provider entitlement transform rule '{0}' for {1}: {2}", k.Name, j.Identity.Name ?? j.Identity.ID, entitlement.Identity);
							break;
						}
					}
					// Create an entitlement from the source provider.
					else
					{
						// Without a local match or transforms, the provider entitlement is copied
						// as is.
						entitlement = CreateEntitlement(context, j, null);
					}

					// Every entitlement written here is marked Managed, and its ID is recorded so
					// the cleanup below keeps it.
					if (entitlement == null) continue;
					entitlement.Managed = true;
					entitlements.Set(entitlement);
					updates.Add(entitlement.ID);
				}
			}

			// Static entitlements are applied after the provider ones, so when IDs collide the
			// static version is the one left in place.
			if (Entitlements.Static)
			{
				foreach (var j in Entitlements.Entitlements)
				{
					var entitlement = CreateEntitlement(context, j);

					entitlement.Managed = true;
					entitlements.Set(entitlement);
					updates.Add(entitlement.ID);
				}
			}

			// Entitlements that are not managed are left alone; managed ones missing from this
			// run's updates are deleted.
			foreach (var j in entitlements.List(EnvironmentContext.System, Cache.CacheBehavior.Default, Cache.CacheAccess.ReadWrite))
			{
				if (!j.Managed || updates.Contains(j.ID))
					continue;

				j.Delete();
			}
		}

		#endregion


		/// <summary>
		/// Processes a set of attributes. This will query the local cache and create fields as necessary.
		/// </summary>
		/// <returns></returns>
		/// <param name="context">The connector context.</param>
		/// <param name="attributes">The attributes to process.</param>
		protected List<Galdezo.Server.Connector.Attribute> ProcessAttributes(ConnectorPackageContext context, IEnumerable<Attribute> attributes)
		{
			// Returns one attribute per input, in order: resolved attributes are wrapped in
			// ResolvedEntity, and attributes of other entity kinds pass through unchanged.
			var result = new List<Galdezo.Server.Connector.Attribute>();

			foreach (var i in attributes)
			{
				Entity<Guid> resource = null;

				// Content nodes are loaded into the content manager first.
				if (i.Entity is Galdezo.Server.Connector.Content content)
				{
					// Content is stored in the zone, or reused by hash, before it is referenced,
					// which also advances progress by its size.
					resource = StoreContent(context, content);
				}
				// Reference nodes simply do a lookup on the internal ID.
				else if (i.Entity is EntityReference reference)
				{
					// Reference lookups go by ID; an entity type other than Context, Package or
					// Credential finds nothing and so throws below.
					switch (reference.Type)
					{
						case Galdezo.Server.Connector.EntityType.Context:
                            resource = context.Zone.Contexts.Get(reference.ID, Cache.CacheBehavior.Default, Cache.CacheAccess.Read);
							break;

						case Galdezo.Server.Connector.EntityType.Package:
							resource = context.Zone.Packages.Get(reference.ID, Cache.CacheBehavior.Default, Cache.CacheAccess.Read);
							break;

						case Galdezo.Server.Connector.EntityType.Credential:
							resource = context.Zone.Credentials.Get(reference.ID, Cache.CacheBehavior.Default, Cache.CacheAccess.Read);
							break;
					}

					// This InvalidOperationException is the one SetPackageFilters and
					// SetPackageActionSets catch and handle according to FailureBehavior.
					if (resource == null) throw new InvalidOperationException($@"The application was unable to resolve reference attribute of type ({reference.Type}) for '{reference.ID}'.");
				}
				// Named nodes are treated like references with lookups bys name instead of ID.
				else if (i.Entity is NamedEntity named)
				{
					switch (named.Type)
					{
						case Galdezo.Server.Connector.EntityType.Context:
							resource = context.Zone.Contexts.Get(named.Name, Cache.CacheBehavior.Default, Cache.CacheAccess.Read);
							break;

						case Galdezo.Server.Connector.EntityType.Package:
							// Package names go through GetResourceUniqueName, the same transform
							// GetPackage applies to names it stores, so lookups find packages
							// created by this connector.
							resource = context.Zone.Packages.Get(GetResourceUniqueName(named.Name), Cache.CacheBehavior.Default, Cache.CacheAccess.Read);
							break;

						case Galdezo.Server.Connector.EntityType.Credential:
							resource = context.Zone.Credentials.Get(named.Name, Cache.CacheBehavior.Default, Cache.CacheAccess.Read);
							break;
					}

					// Unresolved names throw the same exception type as unresolved references, so
					// callers handle both cases alike.
					if (resource == null) throw new InvalidOperationException($@"The application was unable to resolve name attribute of type ({named.Type}) for '{named.Name}'.");
				}

				// Generate the standard attribute.
				if (resource != null)
				{
					// The new attribute keeps the original name, settings and connector entity
					// type, and adds the local entity through ResolvedEntity.
					result.Add(new Galdezo.Server.Connector.Attribute(i.Name)
					{
						Entity = new ResolvedEntity(i.Entity.Type, resource),
						Settings = i.Settings,
					});
				}
				else
				{
					// Attributes with no entity, or with an entity kind not handled above, are
					// kept as they arrived.
					result.Add(i);
				}
			}

			return result;
		}
	}
}
