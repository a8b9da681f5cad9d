using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Galdezo.Server.Connector
{
    public abstract class ConnectorPull<T> : ConnectorPull where T : class
    {
        public sealed override Type ConfigType => typeof(T);

        public sealed override void Initialize(object config)
        {
            Initialize(config as T);
        }

        protected abstract void Initialize(T config);
    }

    public abstract class ConnectorPull : Connector
    {
        /// <summary>
        /// Gets a value indicating whether to use queries on this connector.
        /// </summary>
        public virtual bool UseQuery => false;

        /// <summary>
        /// Gets a package.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="id">The identifier.</param>
        /// <returns>The package.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="id"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="id"/> is invalid.</exception>
        /// <exception cref="ConnectorException">Error occured when synchronizing.</exception>
        public abstract Resource Get(ConnectorContext context, string id);

        /// <summary>
        /// Gets a package with settings.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="id">The identifier.</param>
        /// <returns>The package.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="id"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="id"/> is invalid.</exception>
        /// <exception cref="ConnectorException">Error occured when synchronizing.</exception>
        public virtual Package Create(ConnectorContext context, string id, IEnumerable<Setting> settings)
        {
            return Get(context, id)?.Create(context, settings);
        }

        /// <summary>
        /// Gets a list of custom options shown by UI when a synchronization is configured.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="id">The identifier.</param>
        /// <returns>The list of options, or null if id is null or not found.</returns>
        public virtual OptionSet Options(ConnectorContext context, string id)
        {
            return null;
        }

        /// <summary>
        /// Lists all haves on the server.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The list of haves.</returns>
        /// <exception cref="ConnectorException">Error occured when synchronizing.</exception>
        public virtual ResultSet List(ConnectorContext context)
        {
            return List(context, 0, int.MaxValue, filters: null, search: null, sorting: null);
        }

        /// <summary>
        /// Lists all haves on the server.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="search">The list of search words, or null if no search is requested.</param>
        /// <param name="filters">The filters to use, or null if no filtering is requested.</param>
        /// <param name="sorting">The sorting, or null if no special sorting is requested.</param>
        /// <returns>The list of packages.</returns>
        /// <exception cref="ConnectorException">Error occured when synchronizing.</exception>
        public virtual ResultSet List(ConnectorContext context, int skip, int top, QueryFilters filters, IEnumerable<string> search, IList<QuerySort> sorting)
        {
            return new ResultSet(0, System.Array.Empty<Resource>());
        }

        /// <summary>
        /// Gets all applicable categories from this connector.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The list of categories.</returns>
        /// <exception cref="ConnectorException">Error occured when synchronizing.</exception>
        public virtual IEnumerable<Category> GetCategories(ConnectorContext context)
        {
            return System.Array.Empty<Category>();
        }

        /// <summary>
        /// Gets all tags that can be shown by someone.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The list of tags.</returns>
        /// <exception cref="ConnectorException">Error occured when synchronizing.</exception>
        public virtual IEnumerable<Tag> GetTags(ConnectorContext context)
        {
            return System.Array.Empty<Tag>();
        }

        /// <summary>
        /// Gets updates for the packages.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="packages">The packages to check.</param>
        /// <param name="flags">The type of updates to include.</param>
        /// <returns>The list of updates.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="packages"/> is null.</exception>
        /// <exception cref="ConnectorException">Error occured when synchronizing.</exception>
        /// <exception cref="NotSupportedException">The synchronization is not supported.</exception>
        public virtual IEnumerable<ResourceSync> Updates(ConnectorContext context, IEnumerable<PackageSync> packages, SynchronizeFlags flags = SynchronizeFlags.None)
        {
            // Compare packages
            var presentIds = new HashSet<string>(StringComparer.Ordinal);
            var resources = new Dictionary<string, Resource>(StringComparer.Ordinal);
            var results = new List<ResourceSync>();

            // Get the list of packages, if support
            if (Features.HasFlag(FeatureFlags.SynchronizeGet))
            {
                // Get each package
                foreach (var package in packages)
                {
                    // Only get unknown packages
                    if (!resources.ContainsKey(package.ResourceID))
                    {
                        // Get the package
                        var item = Get(context, package.ResourceID);

                        // If found, store it
                        if (item != null)
                        {
                            resources[item.ID] = item;
                        }
                    }
                }
            }
            else
            {
                // Get all packages
                foreach (var item in List(context).Resources)
                {
                    resources[item.ID] = item;
                }
            }

            // Update list of packages
            foreach (PackageSync pkg in packages)
            {
                presentIds.Add(pkg.ResourceID);

                if (resources.TryGetValue(pkg.ResourceID, out Resource value))
                {
                    if (pkg.Version == null
                        || !value.Version.ID.Equals(pkg.Version.ID)
                        || (value.Version.ConnectorId != null && !value.Version.ConnectorId.Equals(pkg.Version.ConnectorID)))
                    {
                        // Version has changed
                        if (flags.HasFlag(SynchronizeFlags.Updated))
                        {
                            results.Add(new ResourceSync(pkg.ID, ResourceSyncType.Updated, value));
                        }
                    }
                    else
                    {
                        // Exists, identical
                        if (flags.HasFlag(SynchronizeFlags.Unchanged))
                        {
                            results.Add(new ResourceSync(pkg.ID, ResourceSyncType.Unchanged, value));
                        }
                    }
                }
                else
                {
                    // Removed

                    if (flags.HasFlag(SynchronizeFlags.Removed))
                    {
                        results.Add(new ResourceSync(pkg.ID, ResourceSyncType.Removed));
                    }
                }
            }

            // Update list of new packages
            if (flags.HasFlag(SynchronizeFlags.New))
            {
                // Check each package if it wasn't processed above
                foreach (var item in resources)
                {
                    // Skip if touched
                    if (presentIds.Contains(item.Key)) continue;

                    // New package
                    results.Add(new ResourceSync(System.Guid.Empty, ResourceSyncType.New, item.Value));
                }
            }

            // Order by dependencies if requested
            if (flags.HasFlag(SynchronizeFlags.OrderedByDependencies))
            {
                // Create hierarchy
                Dictionary<string, HashSet<string>> hierarchy = new Dictionary<string, HashSet<string>>();

                foreach (ResourceSync sync in results)
                {
                    // Skip handling items that do not need to be updated
                    if (sync.Type == ResourceSyncType.Unchanged || sync.Type == ResourceSyncType.Removed) continue;

                    // Find or create a hierarchy
                    if (!hierarchy.TryGetValue(sync.Resource.Name, out HashSet<string> list))
                    {
                        hierarchy[sync.Resource.Name] = list = new HashSet<string>();
                    }

                    // Add dependencies
                    
                    foreach (Entity entity in sync.Resource.Version.Dependencies)
                    {
                        if (entity is NamedEntity ent)
                            list.Add(ent.Name);
                    }
                }

                // Order by dependency
                results.Sort((x, y) =>
                {
                    // Items that do not need to be updated come first
                    bool xSkipped = x.Type == ResourceSyncType.Unchanged || x.Type == ResourceSyncType.Removed;
                    bool ySkipped = y.Type == ResourceSyncType.Unchanged || y.Type == ResourceSyncType.Removed;

                    if (xSkipped)
                        return ySkipped ? 0 : -1;

                    if (ySkipped)
                        return 1;

                    // Check if x has dependency to y
                    if (hierarchy.TryGetValue(x.Resource.Name, out var dependencies) && dependencies.Contains(y.Resource.Name))
                        return 1;

                    // No dependencies
                    return 0;
                });
            }

            // Return results
            return results;
        }
    }
}
