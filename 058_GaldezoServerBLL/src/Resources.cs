/*
 * Exposes the resources of a pull connector as a REST-queryable entity set: reads go to the parent
 * ConnectorPull, and each raw item it returns is wrapped in a Resource bound to that connector.
 * Get and the plain List call the connector directly. The REST List first turns the query's filter
 * tree into flattened QueryFilters and collects sorts, search criteria, skip and top, then passes
 * them all to the connector. Updates collects linked packages that carry an "id" setting, picks
 * one snapshot version for each, and asks the connector which resources changed. Results are
 * checked item by item for the "show" action, and IsAuthorized closes the whole set while the
 * connector is disabled or in Synchronize mode.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Rest.QueryParser;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class Resources : EntitySet<string, Resource>, IRestQueryable
    {
        /// <summary>
        /// The connector that supplies every resource. Get, both List methods and UseQuery accept a
        /// null parent; IsAuthorized and Updates require it to be non-null.
        /// </summary>
        private readonly ConnectorPull parent;

        protected override IEntity Parent => parent;
        
        /// <summary>
        /// False when there is no parent connector.
        /// </summary>
        public bool UseQuery => parent?.UseQuery ?? false;

        public Resources(ConnectorPull parent) => this.parent = parent;

        /// <summary>
        /// "execute" is refused in every state, and every action is refused while the connector is
        /// disabled or uses the Synchronize method. Only then does the base rule decide. The action
        /// match is ordinal and case-sensitive.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action.Equals("execute")) return false;
            if (parent.Enabled == false) return false;
            if (parent.Method == ConnectorMethod.Synchronize) return false;
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// A missing item returns null, while an item that exists but fails the "show" check throws
        /// RestAccessDeniedException.
        /// </summary>
        public override Resource Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            var d = parent?.GetResource(new ConnectorContext(parent), id);
            if (d == null) return null;
            var s = new Resource(parent, d);
            if (s.Authorized(context, "show") == false) throw new RestAccessDeniedException();
            return s;
        }

        /// <summary>
        /// REST entry point that runs Updates with CacheBehavior.Valid.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<ResourceUpdate> Updates(RestRequestContext request)
        {
            return Updates(CacheBehavior.Valid);
        }

        /// <summary>
        /// This is an iterator, so nothing runs until it is enumerated. The packages map lets
        /// connector results, which carry only a package ID, be joined back to their Package
        /// objects. The cache scope covers only the collection phase, not the GetUpdates call.
        /// </summary>
        public IEnumerable<ResourceUpdate> Updates(CacheBehavior behavior)
        {
            var packages = new Dictionary<Guid, Package>(16);
            var sync = new List<PackageSync>();
            // If the parent's parent is not a Zone, zone is null, and the Packages lookup throws
            // once a linked attribute with an "id" setting is reached.
            var zone = parent.Parent as Zone;

            using (new CacheScope(behavior, CacheAccess.ReadWrite))
            {
                foreach (var ca in EntityAttributes.Linked(parent, behavior, CacheAccess.ReadWrite))
                {
                    // Only links whose settings contain "id" take part. That value becomes the
                    // second argument of the PackageSync.
                    if (ca.Settings != null && ca.Settings.ContainsKey("id"))
                    {
                        var p = zone.Packages.Get(ca.ParentID, behavior, CacheAccess.ReadWrite);
                        if (p != null)
                        {
                            PackageSyncVersion packageVersion = null;

                            // packageVersion ends up as the last snapshot that passes the checks
                            // below, so later snapshots in the list override earlier ones.
                            foreach (var s in p.Snapshots.List(behavior, CacheAccess.ReadWrite))
                            {
                                if (s.Type == PackageSnapshotType.Cancelled || s.Type == PackageSnapshotType.Archived) continue; //Skip cancelled and deprecated snapshots

                                // Once a version is chosen, a later snapshot replaces it only if
                                // its type matches the staging destination by numeric value or is
                                // Development. Example: the destination's number equals Release,
                                // and the snapshots come as Development, Release, Production.
                                // Development sets the version, Release replaces it, and
                                // Production is skipped, so the result is Release.
                                if ((int)parent.Snapshots.Staging.Destination != (int)s.Type && packageVersion != null && s.Type != PackageSnapshotType.Development) continue; //Select Release/Production, fallback to Development only
                                
                                var ea = s.Attributes.Get(AttributeCategory.PackageInstance, behavior, CacheAccess.Read);
                                // A snapshot with no PackageInstance attribute or no non-null
                                // "version" is skipped and leaves packageVersion unchanged.
                                if (ea == null || ea.Settings.TryGetValue("version", out var pid) == false || pid == null) continue;

                                // With no "datecreated" setting, the snapshot's CreatedAt is
                                // formatted to text. That text is then parsed with DateTime.Parse
                                // under the current culture, which throws FormatException on text
                                // it cannot read.
                                if (ea.Settings.TryGetValue("datecreated", out var c) == false || c == null)
                                    c = s.CreatedAt.ToString();
                                
                                if (ea.Settings.TryGetValue("connector", out var a) == false || a == null)
                                    a = "";

                                packageVersion = new PackageSyncVersion(
                                    pid.ToString(),
                                    a.ToString(),
                                    DateTime.Parse(c.ToString())
                                );
                            }

                            // packageVersion is null when no snapshot qualified, and the package
                            // is still sent. A package linked twice adds two sync entries but
                            // keeps one map entry.
                            sync.Add(new PackageSync(p.ID, ca.Settings["id"].ToString(), packageVersion));
                            packages[p.ID] = p;
                        }
                    }
                }
            }

            // With nothing to synchronize the connector is not called and the sequence is empty.
            if (sync.Count == 0) yield break;
            // Connector results whose PackageID was not collected above are dropped.
            foreach (var r in parent.GetUpdates(new ConnectorContext(parent), sync, SynchronizeFlags.Updated))
                if (packages.TryGetValue(r.PackageID, out var p))
                    yield return new ResourceUpdate
                    {
                        ID = r.PackageID,
                        Package = p,
                        Resource = new Resource(parent, r.Resource),
                    };
        }
        
        /// <summary>
        /// A null result set yields no items.
        /// </summary>
        private IEnumerable<Resource> List(ResultSet resultSet)
        {
            if (resultSet == null) yield break;
            foreach (var s in resultSet.Resources)
                yield return new Resource(parent, s);
        }

        /// <summary>
        /// Fetches every resource from the connector with no paging, filtering or sorting, then
        /// keeps those passing "show".
        /// </summary>
        public override IEnumerable<Resource> List(EnvironmentContext context, CacheBehavior behavior = default(CacheBehavior), CacheAccess access = CacheAccess.Read)
        {
            foreach (var p in Authorized(context, "show", List(parent?.GetResources(new ConnectorContext(parent)))))
                yield return p;
        }
        
        /// <summary>
        /// is_enabled(x) and is_synchronize(x) unwrap to the property text of x, recursively. Any
        /// other function name throws InvalidOperationException, and any non-function node is used
        /// through its ToString.
        /// </summary>
        private string ParseProperty(RestNode node)
        {
            switch (node)
            {
                case RestSingleValueFunctionNode rf:
                    if (rf.Name.Equals("is_enabled", StringComparison.OrdinalIgnoreCase) ||
                        rf.Name.Equals("is_synchronize", StringComparison.OrdinalIgnoreCase))
                        return ParseProperty(rf.Parameters[0]);
                    break;
                default: return node.ToString();
            }

            throw new InvalidOperationException();
        }
        
        /// <summary>
        /// Flattens nested groups that share the root's logic, working breadth-first through a
        /// queue. Leaf filters are appended, same-logic groups are expanded, and a group with
        /// different logic is kept whole. Example: And(And(a, And(b,c)), Or(d,e)) becomes And[a,
        /// Or(d,e), b, c], so leaf order is breadth-first rather than source order. A single
        /// non-group filter is wrapped in a one-item And group.
        /// </summary>
        private QueryFilters Optimize(QueryFilterBase filter)
        {
            if (filter is QueryFilters fs)
            {
                var component = filter as QueryFilters;
                var next = new Queue<QueryFilters>();

                var logic = component.Logic;
                var filters = new List<QueryFilterBase>();

                // The root is dequeued first and always matches logic, so its own items are always
                // expanded.
                while (component != null)
                {
                    if (logic != component.Logic) filters.Add(component);
                    else
                    {
                        foreach (var item in component.Filters)
                        {
                            if (item is QueryFilters) next.Enqueue(item as QueryFilters);
                            else if (item is QueryFilter) filters.Add(item);
                        }
                    }

                    component = next.Count > 0 ? next.Dequeue() : null;
                }

                return new QueryFilters { Logic = logic, Filters = filters };
            }
            
            return new QueryFilters { Logic = QueryFilterLogic.And, Filters = new List<QueryFilterBase> { filter } };
        }

        /// <summary>
        /// Turns the REST expression tree into a filter tree. And/Or nodes become a two-item group
        /// of their parsed sides, and every other binary node becomes a single comparison.
        /// </summary>
        private QueryFilterBase Parse(RestSingleValueNode expression)
        {
            switch (expression)
            {
                case RestBinaryOperatorNode b:
                    if (b.Type == RestBinaryOperatorType.And || b.Type == RestBinaryOperatorType.Or)
                    {
                        return new QueryFilters
                        {
                            Logic = b.Type == RestBinaryOperatorType.And
                                ? QueryFilterLogic.And
                                : QueryFilterLogic.Or,
                            Filters = new List<QueryFilterBase>
                            {
                                Parse(b.Left),
                                Parse(b.Right)
                            }
                        };
                    }

                    var op = QueryFilterOperator.Equal;
                    
                    // Whichever side is a property or function becomes the property, and the other
                    // side becomes the value. The operator is not mirrored, so "5 lt Age" gives
                    // Age LessThan 5.
                    var swapped =
                        b.Left is RestSingleValuePropertyNode ||
                        b.Left is RestSingleValueOpenPropertyNode ||
                        b.Left is RestSingleValueFunctionNode;
                    
                    var property = swapped ? b.Left : b.Right;
                    var value = !swapped ? b.Left : b.Right;

                    // This can be null only when the left side is not a property or function and
                    // the right side is null.
                    if (property == null) throw new InvalidOperationException();

                    switch (property)
                    {
                        // startswith(p, v) on the property side yields a StartsWith filter on v,
                        // or an Equal filter on v when the compared value's text is "null". ne and
                        // notlike fall through to the comparison handling below, and any other
                        // function name, is_enabled included, throws.
                        case RestSingleValueFunctionNode f:
                            if (f.Name.Equals("startswith", StringComparison.OrdinalIgnoreCase))
                                return new QueryFilter
                                {
                                    Property = ParseProperty(f.Parameters[0]),
                                    Operator = value.ToString().Equals("null", StringComparison.OrdinalIgnoreCase) ? QueryFilterOperator.Equal : QueryFilterOperator.StartsWith,
                                    Value = f.Parameters[1].ToString(),
                                };
                            if (!f.Name.Equals("ne", StringComparison.OrdinalIgnoreCase) &&
                                !f.Name.Equals("notlike", StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException();
                            break;
                    }

                    // The value side must be a constant, so comparing two properties throws.
                    if (value is RestConstantNode == false)
                        throw new InvalidOperationException();
                    
                    // Any binary operator not listed here keeps the Equal default.
                    switch (b.Type)
                    {
                        case RestBinaryOperatorType.Equal: op = QueryFilterOperator.Equal; break;
                        case RestBinaryOperatorType.NotEqual: op = QueryFilterOperator.NotEqual; break;
                        case RestBinaryOperatorType.LessThan: op = QueryFilterOperator.LessThan; break;
                        case RestBinaryOperatorType.LessEqual: op = QueryFilterOperator.LessThanOrEqual; break;
                        case RestBinaryOperatorType.GreaterEqual: op = QueryFilterOperator.GreaterThanOrEqual; break;
                        case RestBinaryOperatorType.GreaterThan: op = QueryFilterOperator.GreaterThan; break;
                    }

                    return new QueryFilter
                    {
                        Property = ParseProperty(property),
                        Operator = op,
                        Value = value.ToString(),
                    };

                // A bare function call becomes a filter on its first parameter, resolved through
                // ParseProperty: like maps to Contains, notlike to NotContains and startswith to
                // StartsWith. Every other name or node type throws below.
                case RestSingleValueFunctionNode f:
                    if (f.Name.Equals("notlike", StringComparison.OrdinalIgnoreCase))
                        return new QueryFilter
                        {
                            Property = ParseProperty(f.Parameters[0]),
                            Operator = QueryFilterOperator.NotContains,
                            Value = f.Parameters[1].ToString(),
                        };
                    if (f.Name.Equals("like", StringComparison.OrdinalIgnoreCase))
                        return new QueryFilter
                        {
                            Property = ParseProperty(f.Parameters[0]),
                            Operator = QueryFilterOperator.Contains,
                            Value = f.Parameters[1].ToString(),
                        };
                    if (f.Name.Equals("startswith", StringComparison.OrdinalIgnoreCase))
                        return new QueryFilter
                        {
                            Property = ParseProperty(f.Parameters[0]),
                            Operator = QueryFilterOperator.StartsWith,
                            Value = f.Parameters[1].ToString(),
                        };
                    break;
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// The order chain is walked through ThenBy, so sorts keep the query's sequence. The
        /// reported count is the connector's result-set Count, taken before the per-item "show"
        /// check.
        /// </summary>
        public IEnumerable<IRestEntity> List(RestRequestContext request, RestQuery query, out int count)
        {           
            var order = query.ParseOrderBy();
            var filter = query.ParseFilter();
            var search = query.ParseSearch();
            
            var sorts = new List<QuerySort>();
            var filters = filter != null ? Optimize(Parse(filter.Expression)) : null;
            // With no search, an empty criteria list is passed instead of null.
            var criteria = search?.Criteria ?? new List<string>();

            while (order != null)
            {
                sorts.Add(new QuerySort(order.Expression.ToString(), order.Direction == RestOrderByDirection.Asc ? QuerySortDirection.Ascending : QuerySortDirection.Descending));
                order = order.ThenBy;
            }

            // Skip defaults to 0 and top to 2000. A null parent or a null connector result gives
            // an empty ResultSet.
            var resultSet = parent?.GetResources(new ConnectorContext(parent), query.ParseSkip() ?? 0, query.ParseTop() ?? 2000, filters, criteria, sorts) ?? new ResultSet();
            
            count = resultSet.Count;
            return Authorized(request.Session as EnvironmentContext, "show", List(resultSet));
        }
    }
}
