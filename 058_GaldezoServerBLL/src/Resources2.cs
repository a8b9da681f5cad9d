/*
 * Exposes the resources of a pull connector as a REST entity set, wrapping each connector resource
 * in a Resource bound to that connector. Single lookups and plain listings call the connector
 * directly, then check List authorization per item. The queryable listing turns REST filter,
 * search, order-by, skip and top options into flattened QueryFilters and QuerySort values before
 * querying the connector. Updates first synchronizes the connector's repositories, then builds one
 * package sync criterion per linked repository that has a Source setting, and pairs each
 * synchronized resource with its package.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Rest.QueryParser;
using Galdezo.Server.Connector;
using Connector = Galdezo.Server.Connector.Connector;

// ReSharper disable PossibleMultipleEnumeration

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Published under the REST name "Resources"; the queryable listing entry point is
    /// List(RestRequestContext, RestQuery, out int).
    /// </summary>
    [RestResource(Name = "Resources")]
    public class Resources2 : EntitySet<string, Resource>, IRestQueryable
    {
        /// <summary>
        /// The connector whose resources this set represents; every lookup, query and
        /// synchronization goes through it.
        /// </summary>
        readonly ConnectorPull parent;

        protected override IEntity Parent => parent;

        /// <summary>
        /// False when there is no connector or it reports no support for resource queries.
        /// </summary>
        public bool UseQuery => parent?.SupportsResourcesQuery ?? false;

        public Resources2(ConnectorPull parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// The Synchronize action is refused outright, and every action is refused while the
        /// connector is disabled or works by synchronization; only otherwise does the base rule
        /// decide.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action.Equals(CacheActions.Synchronize))
                return false;
            if (!parent.Enabled)
                return false;
            if (parent.Method == ConnectorMethod.Synchronize)
                return false;
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Returns null when the connector has no resource with this id, but throws access denied
        /// when it exists and the caller may not list it.
        /// </summary>
        public override Resource Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            var connectorResource = parent?.ResourceGet(new ConnectorContext(parent), id);
            var result = connectorResource != null ? new Resource(parent, connectorResource) : null;
            if (result == null)
                return null;
            if (!result.Authorized(context, CacheActions.List))
                throw new RestAccessDeniedException();
            return result;
        }

        /// <summary>
        /// The REST function always reads snapshots fresh rather than from cache.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<ResourceUpdate> Updates(RestRequestContext request)
        {
            return Updates(CacheBehavior.Fresh);
        }

        /// <summary>
        /// An iterator, so nothing, including the repository synchronization, runs until the caller
        /// starts enumerating.
        /// </summary>
        public IEnumerable<ResourceUpdate> Updates(CacheBehavior behavior)
        {
            // Load package values
            parent.RepositoriesSynchronize();
            var packages = new Dictionary<Guid, Package>(16);
            var criteria = new List<PackageSync>();
            // Packages are resolved through the zone the connector belongs to.
            var zone = parent.Parent as Zone;
            // Linked repository attributes are always read fresh, whatever behavior was passed;
            // only snapshot reads follow it.
            foreach (var repository in EntityAttributes.Linked(parent, CacheBehavior.Fresh, CacheAccess.Read))
            {
                // Repositories without a Source setting produce no criterion at all.
                if (repository.Settings != null && repository.Settings.ContainsKey(PackageSnapshotAttributes.Source))
                {
                    var package = zone.Packages.Get(repository.AttributeOwner, CacheBehavior.Fresh, CacheAccess.Default);
                    if (package != null)
                    {
                        // Stays null if no eligible snapshot has a usable source, and the
                        // criterion is still added with a null version.
                        PackageSyncVersion version = null;
                        var snapshots = package.Snapshots.List(behavior, CacheAccess.Default);
                        foreach (var snapshot in snapshots)
                        {
                            // Cancelled and archived snapshots never contribute a version.
                            if (snapshot.Type != PackageSnapshotType.Cancelled && snapshot.Type != PackageSnapshotType.Archived)
                            {
                                // The first eligible snapshot sets a version; later ones replace
                                // it only when they are of the staging destination type or
                                // Development. Example with destination Production and snapshots
                                // Test, Development, Production in order: Test sets it,
                                // Development replaces it, Production replaces it again.
                                if (parent.Snapshots.Staging.Destination == snapshot.Type || version == null || snapshot.Type == PackageSnapshotType.Development)
                                {
                                    var source = snapshot.Attributes.Get(PackageSnapshotAttributes.Version, behavior, CacheAccess.Default);
                                    // A snapshot whose Version attribute lacks a non-null Source
                                    // is skipped, leaving version unchanged.
                                    if (source != null && source.Settings.TryGetValue(PackageSnapshotAttributes.Source, out var loc) && loc != null)
                                    {
                                        // Falls back to the snapshot creation time rendered as
                                        // text, which DateTime.Parse then reads back.
                                        if (!source.Settings.TryGetValue("SourceModified", out var smod) || smod == null) smod = snapshot.CreatedAt.ToString();
                                        // A missing source version becomes an empty string.
                                        if (!source.Settings.TryGetValue("SourceVersion", out var svsn) || svsn == null) svsn = "";
                                        version = new PackageSyncVersion(loc.ToString(), svsn.ToString(), DateTime.Parse(smod.ToString()));
                                    }
                                }
                            }
                        }
                        criteria.Add(new PackageSync(package.ID, repository.Settings[PackageSnapshotAttributes.Source].ToString(), version));
                        // Keyed by package id so each synchronized resource can find its package
                        // below; a second repository for the same package overwrites this entry
                        // but adds another criterion.
                        packages[package.ID] = package;
                    }
                }
            }

            // Process resources
            foreach (var resource in parent.ResourcesSynchronize(new ConnectorContext(parent), criteria, SynchronizeFlags.Unchanged))
            {
                // Each PackageID the connector returns must be one of the packages collected
                // above, or the dictionary indexer throws KeyNotFoundException.
                var result = new ResourceUpdate
                {
                    ID = resource.PackageID,
                    Package = packages[resource.PackageID],
                    Resource = new Resource(parent, resource.Resource)
                };
                yield return result;
            }
        }

        /// <summary>
        /// A null result set yields nothing rather than throwing.
        /// </summary>
        IEnumerable<Resource> List(ResultSet resultSet)
        {
            if (resultSet == null)
                yield break;
            foreach (var resource in resultSet.Resources)
                yield return new Resource(parent, resource);
        }

        /// <summary>
        /// Asks the connector for all resources without paging, and unlike Get silently drops those
        /// the caller may not list.
        /// </summary>
        public override IEnumerable<Resource> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (var resource in List(parent?.ResourcesQuery(new ConnectorContext(parent))))
                if (resource.Authorized(context, CacheActions.List))
                    yield return resource;
        }

        /// <summary>
        /// Reduces a property expression to its name; ToLower and ToUpper wrappers are unwrapped
        /// recursively, so tolower(Name) becomes Name and the case conversion is dropped.
        /// </summary>
        string ParseProperty(RestNode node)
        {
            switch (node)
            {
                case RestSingleValueFunctionNode fn:
                    if (fn.Name.Equals("ToLower", StringComparison.OrdinalIgnoreCase))
                        return ParseProperty(fn.Parameters[0]);
                    if (fn.Name.Equals("ToUpper", StringComparison.OrdinalIgnoreCase))
                        return ParseProperty(fn.Parameters[0]);
                    // Any other function around a property is rejected.
                    throw new InvalidOperationException();
                default:
                    return node.ToString();
            }
        }

        /// <summary>
        /// Flattens nested groups that share the top group's logic into one list, breadth first.
        /// Example: And(a, And(b, Or(c, d))) gives And[a, b, Or(c, d)], because the inner And is
        /// merged while the Or differs and is kept whole. A lone filter is wrapped in a one-item
        /// And group.
        /// </summary>
        QueryFilters Optimize(QueryFilterBase filter)
        {
            // remove redundant or/and
            if ((filter as QueryFilters) != null)
            {
                QueryFilters group = (QueryFilters)filter;
                QueryFilterLogic logic = group.Logic;
                List<QueryFilterBase> list = new List<QueryFilterBase>();
                Queue<QueryFilters> pending = new Queue<QueryFilters>();
                while (group != null)
                {
                    // A group with different logic is added as a single entry and its own contents
                    // are not flattened further.
                    if (logic != group.Logic)
                    {
                        list.Add(group);
                    }
                    else
                    {
                        foreach (var item in group.Filters)
                        {
                            // Children that are neither groups nor plain filters are dropped.
                            if (item is QueryFilters)
                                pending.Enqueue((QueryFilters)item);
                            else if (item is QueryFilter)
                                list.Add(item);
                        }
                    }
                    group = pending.Count > 0 ? pending.Dequeue() : null;
                }
                return new QueryFilters
                {
                    Logic = logic,
                    Filters = list
                };
            }
            return new QueryFilters
            {
                Logic = QueryFilterLogic.And,
                Filters = new List<QueryFilterBase> { filter }
            };
        }

        QueryFilterBase Parse(RestSingleValueNode expression)
        {
            switch (expression)
            {
                // And/Or nodes become a two-item group of their recursively parsed sides; other
                // binary operators are comparisons.
                case RestBinaryOperatorNode node:
                    if (node.Type == RestBinaryOperatorType.And ||
                        node.Type == RestBinaryOperatorType.Or)
                    {
                        return new QueryFilters
                        {
                            Logic = node.Type == RestBinaryOperatorType.And ? QueryFilterLogic.And : QueryFilterLogic.Or,
                            Filters = new List<QueryFilterBase> { Parse(node.Left), Parse(node.Right) }
                        };
                    }
                    var @operator = QueryFilterOperator.Equal;
                    // The property may be written on either side; the left side counts as the
                    // property when it is a property, open property or function node.
                    var positiveMatch = node.Left is RestSingleValuePropertyNode || node.Left is RestSingleValueOpenPropertyNode || node.Left is RestSingleValueFunctionNode;
                    var propertyNode = positiveMatch ? node.Left : node.Right;
                    var valueNode = !positiveMatch ? node.Left : node.Right;
                    if (propertyNode == null)
                        throw new InvalidOperationException();
                    // Only substringof is accepted as a function inside a comparison; any other
                    // function throws.
                    if (propertyNode is RestSingleValueFunctionNode function)
                    {
                        if (function.Name.Equals("Substringof", StringComparison.OrdinalIgnoreCase))
                        {
                            return new QueryFilter
                            {
                                Property = ParseProperty(function.Parameters[0]),
                                Operator = string.Equals(valueNode.ToString(), "true", StringComparison.OrdinalIgnoreCase) ? QueryFilterOperator.NotContains : QueryFilterOperator.Contains,
                                Value = function.Parameters[1].ToString()
                            };
                        }
                        throw new InvalidOperationException();
                    }
                    // The value side must be a constant, so comparing two properties throws.
                    if (!(valueNode is RestConstantNode))
                        throw new InvalidOperationException();
                    switch (node.Type)
                    {
                        case RestBinaryOperatorType.Equal: @operator = QueryFilterOperator.Equal; break;
                        case RestBinaryOperatorType.NotEqual: @operator = QueryFilterOperator.NotEqual; break;
                        case RestBinaryOperatorType.LessThan: @operator = QueryFilterOperator.LessThan; break;
                        case RestBinaryOperatorType.LessEqual: @operator = QueryFilterOperator.LessThanOrEqual; break;
                        case RestBinaryOperatorType.GreaterThan: @operator = QueryFilterOperator.GreaterThan; break;
                        case RestBinaryOperatorType.GreaterEqual: @operator = QueryFilterOperator.GreaterThanOrEqual; break;
                    }
                    return new QueryFilter
                    {
                        Property = ParseProperty(propertyNode),
                        Operator = @operator,
                        Value = valueNode.ToString()
                    };
                // A bare boolean function is a filter of its own; startswith, endswith and
                // substringof map to the matching operators with the first parameter as the
                // property.
                case RestSingleValueFunctionNode fn:
                    if (fn.Name.Equals("StartsWith", StringComparison.OrdinalIgnoreCase))
                    {
                        return new QueryFilter
                        {
                            Property = ParseProperty(fn.Parameters[0]),
                            Operator = QueryFilterOperator.StartsWith,
                            Value = fn.Parameters[1].ToString()
                        };
                    }
                    if (fn.Name.Equals("EndsWith", StringComparison.OrdinalIgnoreCase))
                    {
                        return new QueryFilter
                        {
                            Property = ParseProperty(fn.Parameters[0]),
                            Operator = QueryFilterOperator.EndsWith,
                            Value = fn.Parameters[1].ToString()
                        };
                    }
                    if (fn.Name.Equals("Substringof", StringComparison.OrdinalIgnoreCase))
                    {
                        return new QueryFilter
                        {
                            Property = ParseProperty(fn.Parameters[0]),
                            Operator = QueryFilterOperator.Contains,
                            Value = fn.Parameters[1].ToString()
                        };
                    }
                    break;
            }
            // Reached by unknown functions and by any node type not handled above.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Each search term becomes three Contains filters, on Name, Genuine and Category, all
        /// joined by Or; two terms give six filters. No terms gives null, meaning no search filter.
        /// </summary>
        QueryFilterBase Parse(IEnumerable<string> criterias)
        {
            List<QueryFilter> filters = new List<QueryFilter>();
            foreach (var criteria in criterias)
            {
                filters.Add(new QueryFilter { Operator = QueryFilterOperator.Contains, Property = "Name", Value = criteria });
                filters.Add(new QueryFilter { Operator = QueryFilterOperator.Contains, Property = "Genuine", Value = criteria });
                filters.Add(new QueryFilter { Operator = QueryFilterOperator.Contains, Property = "Category", Value = criteria });
            }
            if (filters.Count > 0)
                return new QueryFilters { Logic = QueryFilterLogic.Or, Filters = filters };
            return null;
        }

        public IEnumerable<IRestEntity> List(RestRequestContext request, RestQuery query, out int count)
        {
            var orderBy = query.ParseOrderBy();
            var filter = query.ParseFilter();
            var search = query.ParseSearch();

            var sortings = new List<QuerySort>();
            var searchFilters = search != null ? Parse(search.Criteria) : null;
            var filterFilters = filter != null ? Parse(filter.Expression) : null;

            QueryFilters filters = null;
            // With both options present they are joined by And and flattened. Example: a filter of
            // two And-ed comparisons plus one search term gives And[first comparison, second
            // comparison, Or(three Contains filters)]. With neither present, filters stays null.
            if (filterFilters == null && searchFilters != null)
                filters = Optimize(searchFilters);
            else if (searchFilters == null && filterFilters != null)
                filters = Optimize(filterFilters);
            else if (searchFilters != null && filterFilters != null)
                filters = Optimize(new QueryFilters
                {
                    Logic = QueryFilterLogic.And,
                    Filters = new List<QueryFilterBase> { filterFilters, searchFilters }
                });

            // Walks the ThenBy chain so sort keys keep the order they were written in.
            while (orderBy != null)
            {
                sortings.Add(new QuerySort(orderBy.Expression.ToString(), orderBy.Direction == RestOrderByDirection.Asc ? QuerySortDirection.Ascending : QuerySortDirection.Descending));
                orderBy = orderBy.ThenBy;
            }

            // Skip defaults to 0 and top to 2000; without a connector an empty ResultSet is used.
            var resultSet = parent?.ResourcesQuery(new ConnectorContext(parent), query.ParseSkip() ?? 0, query.ParseTop() ?? 2000, filters as QueryFilters, sortings) ?? new ResultSet();
            // The count comes from the connector's result set, taken before the authorization
            // check below.
            count = resultSet.Count;
            return Authorized(request.Session as EnvironmentContext, CacheActions.List, List(resultSet));
        }
    }
}
