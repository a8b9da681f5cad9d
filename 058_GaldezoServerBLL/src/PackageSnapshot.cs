using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.Connector;
using Galdezo.Server.DAL;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.BLL
{
    public class PackageSnapshot : Entity<Guid, Galdezo.Server.DAL.PackageSnapshot>, IEntity, IRestEntity, IEntityName
    {
        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Parent; }
        }

        string IEntityName.Name => (!string.IsNullOrWhiteSpace(data.Name) ? data.Name : $"#{data.Version}") + $", {Type}" + kv.elr("", 60576);

        [RestProperty(Searchable = true)]
        public string Name
        {
            get { return data.Name; }
            set { data.Name = value; }
        }

        [RestProperty]
        public PackageSnapshotType Type
        {
            get { return (PackageSnapshotType) data.Type; }
        }

        [RestProperty]
        public Identity CreatedBy
        {
            get
            {
                if (data.CreatedBy == null)
                    return null;
                return Find<Zone>().Identities.Get(data.CreatedBy, CacheBehavior.Valid, CacheAccess.Default);
            }
        }
        [RestProperty]
        public IdentityRef CreatedByRef
        {
            get
            {
                if (data.CreatedBy == null)
                    return null;
                return IdentityRef.Get(EnvironmentContext.System, data.CreatedBy, IdentityRefType.Minimal, CacheBehavior.Valid);
            }
        }

        [RestProperty]
        public DateTime CreatedAt
        {
            get { return data.CreatedAt; }
        }

        [RestProperty]
        public Identity ModifiedBy
        {
            get
            {
                if (data.ModifiedBy == null)
                    return null;
                return Find<Zone>().Identities.Get(data.ModifiedBy, CacheBehavior.Valid, CacheAccess.Default);
            }
        }
        [RestProperty]
        public IdentityRef ModifiedByRef
        {
            get
            {
                if (data.ModifiedBy == null)
                    return null;
                return IdentityRef.Get(EnvironmentContext.System, data.ModifiedBy, IdentityRefType.Minimal, CacheBehavior.Valid);
            }
        }

        [RestProperty]
        public DateTime? ModifiedAt
        {
            get { return data.ModifiedAt; }
        }

        [RestProperty]
        public int Version
        {
            get { return data.Version; }
        }

        [RestProperty]
        public bool PendingChanges
        {
            get { return data.PendingChanges; }
        }

        [RestProperty(Searchable = true)]
        public string Description
        {
            get { return data.Description; }
            set { data.Description = value; }
        }

        public override IEntity Parent => Entities.Get<Package>(EnvironmentContext.Current?.Elevated, data.Parent);

        internal Guid ParentId
        {
            get { return data.Parent; }
            set { data.Parent = value; }
        }

        /// <summary>
        /// Set of Action-Sets for this instance
        /// </summary>
        [RestProperty]
        public ActionSets ActionSets
        {
            get { return ActionSets.Instance(data.ID); }
        }

        /// <summary>
        /// Set of Variables for this instance
        /// </summary>
        [RestProperty]
        public Variables Variables
        {
            get { return Variables.Get(new Guid[] { data.ID, Find<Zone>().ID }); }
        }

        /// <summary>
        /// Set of Shortcuts for this instance
        /// </summary>
        [RestProperty]
        public PackageShortcuts Shortcuts
        {
            get { return PackageShortcuts.Instance(data.ID); }
        }

        [RestProperty]
        public EntityAttributes Attributes
        {
            get { return EntityAttributes.Instance(data.ID); }
        }

        /// <summary>
        /// Filter-collection for this instance
        /// </summary>
        [RestProperty]
        public FilterCollectionEntity Filters
        {
            get { return FilterCollections.Get(data.ID, CacheBehavior.Default, CacheAccess.Default); }
            set
            {
                // Verify that we didn't belong to a different instance
                if (value.ParentID.Equals(Guid.Empty))
                {
                    value.ParentID = ID;
                }
                else
                    throw new ArgumentException(kv.elr("", 59533), kv.elr("", 59465));

                // Store
                value.Commit();
            }
        }

        #region Constructors

        public PackageSnapshot() : base(new Galdezo.Server.DAL.PackageSnapshot
            {
                // Set type since default (0) will be a project
                Type = (byte) PackageSnapshotType.Archived
            })
        {
        }

        internal PackageSnapshot(Galdezo.Server.DAL.PackageSnapshot packageSnapshot) : base(packageSnapshot)
        {
        }

        #endregion

        #region Package Dependencies

        /// <summary>
        /// Resolve all (unique) packages being nested into this package snapshot.
        /// </summary>
        /// <param name="enabled">Ignore disabled actions during detection</param>
        /// <param name="behavior">Cache behavior</param>
        /// <returns></returns>
        public IEnumerable<Package> GetPackageDependencies(bool enabled, CacheBehavior behavior = CacheBehavior.Default)
        {
            // Run in system context
            using (new EnvironmentScope(EnvironmentContext.System))
            {
                // Store already seen packages so we prevent duplicates
                HashSet<Guid> seen = new HashSet<Guid>();
                List<Package> outcome = new List<Package>();

                // Iterate action-sets
                foreach (var set in ActionSets.List(behavior))
                {
                    // Check if set is enabled
                    if (enabled && !set.Enabled)
                        continue;

                    // Iterate actions
                    foreach (var action in set.Actions.List(behavior))
                    {
                        // Check if action is enabled
                        if (enabled && !action.Enabled)
                            continue;

                        // Iterate attribute collection
                        foreach (var attribute in action.Attributes.List(behavior))
                        {
                            // Check based on attribute type
                            switch (attribute.Type)
                            {
                                // References to packages
                                case EntityType.Package:
                                {
                                    // Resolve entity
                                    if (!(attribute.Link is Package package))
                                        continue;

                                    // Hash & add package for first potential instance
                                    if (seen.Add(package.ID))
                                        outcome.Add(package);

                                    break;
                                }
                            }

                        }

                    }
                }

                // Iterate filter-collection (if one exist)
                var collection = FilterCollections.Get(ID, behavior);
                if (collection != null)
                {
                    // Iterate sets
                    foreach (var set in collection.Sets.List(behavior))
                    {
                        // Iterate filters
                        foreach (var filter in set.Filters.List(behavior))
                        {
                            // Iterate attribute collection
                            foreach (var attribute in filter.Attributes.List(behavior))
                            {
                                // Check based on attribute type
                                switch (attribute.Type)
                                {
                                    // References to packages
                                    case EntityType.Package:
                                    {
                                        // Resolve entity
                                        if (!(attribute.Link is Package package))
                                            continue;

                                        // Hash & add package for first potential instance
                                        if (seen.Add(package.ID))
                                            outcome.Add(package);

                                        break;
                                    }
                                }

                            }

                        }

                    }
                }

                // Return outcome
                return outcome;
            }

        }

        /// <summary>
        /// Resolve all (unique) packages being nested into this package snapshots.
        /// </summary>
        /// <param name="enabled">Ignore disabled actions during detection</param>
        /// <returns>Stream of packages</returns>
        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<Package> GetPackageDependencies(bool enabled = false)
        {
            return GetPackageDependencies(enabled, CacheBehavior.Fresh);
        }
        
        #endregion

        #region Generic Dependencies

        /// <summary>
        /// Resolve all entity dependencies of this package snapshot.
        /// </summary>
        /// <param name="enabled">Ignore disabled actions during detection</param>
        /// <param name="behavior">Cache behavior</param>
        /// <returns>List of dependencies</returns>
        public IEnumerable<EntityDependency> GetDependencies(bool enabled, CacheBehavior behavior = CacheBehavior.Default)
        {
            // Run in system context
            using (new EnvironmentScope(EnvironmentContext.System))
            {
                // Create list of outcome
                List<EntityDependency> outcome = new List<EntityDependency>();

                // Create stack of referenced entities
                List<EntityRef> stack = new List<EntityRef>();

                // Iterate action-sets
                foreach (var set in ActionSets.List(behavior))
                {
                    // Check if set is enabled
                    if (enabled && !set.Enabled)
                        continue;

                    // Update stack
                    var stack2 = new List<EntityRef>(stack) { EntityRef.Get(set, EntityRefType.Name) };

                    // Iterate actions
                    foreach (var action in set.Actions.List(behavior))
                    {
                        // Check if action is enabled
                        if (enabled && !action.Enabled)
                            continue;

                        // Update stack
                        var stack3 = new List<EntityRef>(stack2) { EntityRef.Get(action, EntityRefType.Name) };

                        // Iterate attribute collection
                        foreach (EntityAttribute item in action.Attributes.List(behavior))
                        {
                            // Check if item has a reference
                            if (item.Type != EntityType.Unknown && item.Reference != null)
                                outcome.Add(new EntityDependency(item.Reference) { Tree = stack3 });

                        }

                    }

                }

                // Iterate filter-collection (if one exist)
                var collection = FilterCollections.Get(ID, behavior);
                if (collection != null)
                {
                    // Iterate sets
                    foreach (var set in collection.Sets.List(behavior))
                    {
                        // Update stack
                        var stack2 = new List<EntityRef>(stack) { EntityRef.Get(set, EntityRefType.Name) };

                        // Iterate filters
                        foreach (var filter in set.Filters.List(behavior))
                        {
                            // Update stack
                            var stack3 = new List<EntityRef>(stack2) { EntityRef.Get(filter, EntityRefType.Name) };

                            // Iterate attribute
                            foreach (var attribute in filter.Attributes.List(behavior))
                            {
                                // Check if item has a reference
                                if (attribute.Type != EntityType.Unknown && attribute.Reference != null)
                                    outcome.Add(new EntityDependency(attribute.Reference) { Tree = stack3 });

                            }

                        }

                    }
                }

                // Return outcome
                return outcome;
            }
        }

        /// <summary>
        /// Resolve all entity dependencies of this package snapshot.
        /// </summary>
        /// <param name="enabled">Ignore disabled actions during detection</param>
        /// <returns>List of dependencies</returns>
        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<EntityDependency> GetDependencies(bool enabled = false)
        {
            return GetDependencies(enabled, CacheBehavior.Fresh);
        }
        
        #endregion

        #region Authorization

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            switch (data.Type)
            {
                case (byte) PackageSnapshotType.Archived:
                    break;
                default:
                    if (action.Equals("update"))
                        return false;
                    break;
            }

            // Check permissions on base class
            return base.IsAuthorized(environment, action);
        }

        #endregion

        #region Misc.

        protected internal override void Set(EnvironmentContext context, string segment, IRestEntity entity)
        {
            if (string.Equals(segment, nameof(Filters), StringComparison.OrdinalIgnoreCase))
            {
                if (entity is FilterCollectionEntity collection)
                {
                    collection.ParentID = data.ID;
                    return;
                }

                throw new NotSupportedException();
            }

            base.Set(context, segment, entity);
        }

        #endregion

        #region Core commands

        protected override void InternalDelete(EnvironmentContext context)
        {
            // Check if access is allowed
            if(!Authorized(context, AccessRights.Delete))
                throw new RestAccessDeniedException();

            // Attempt to...
            try
            {
                // Commit changes
                Galdezo.Server.DAL.PackageSnapshots.Remove(ID);
            }
            catch (DalException ex)
            {
                switch (ex)
                {
                    case DalReferencedException referenced:
                        throw new RestResourceReferencedException(Name);
                    default:
                        throw;
                }
            }
        }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // Check if access is allowed
            if (!Authorized(context, state == DataObjectState.New ? AccessRights.Create : AccessRights.Update))
                throw new RestAccessDeniedException();

            // Store state
            switch (state)
            {
                case DataObjectState.New:

                    // Store creator
                    data.CreatedBy = context?.User?.ID;

                    // Add to database
                    Galdezo.Server.DAL.PackageSnapshots.Add(data);
                    break;

                default:

                    // Update time-stamp
                    data.ModifiedAt = Galdezo.Server.DAL.PackageSnapshots.Touch(ID, context?.User?.ID) ?? data.ModifiedAt;

                    // Update in database
                    Galdezo.Server.DAL.PackageSnapshots.Modify(data);
                    break;
            }
        }

        protected override void ChildCommit(EnvironmentContext context, Entity child)
        {
            // Update time-stamp
            data.ModifiedAt = Galdezo.Server.DAL.PackageSnapshots.Touch(ID, context?.User?.ID) ?? data.ModifiedAt;
        }

        protected override void ChildDelete(EnvironmentContext context, Entity child)
        {
            // Update time-stamp
            data.ModifiedAt = Galdezo.Server.DAL.PackageSnapshots.Touch(ID, context?.User?.ID) ?? data.ModifiedAt;
        }

        #endregion

        #region Publishing

        public Guid Publish(PackageEntitlementStage stage, string name = null, string description = null)
        {
            // Fetch context
            var context = EnvironmentContext.Current;

            // Process request in context
            return Publish(context, stage, name, description);
        }

        public Guid Publish(EnvironmentContext context, PackageEntitlementStage stage, string name = null, string description = null)
        {
            // Check if access is allowed (production or license)
            switch (stage)
            {
                case PackageEntitlementStage.Production:
                    break;

                default:
                    if(Find<Zone>().License.HasFeature(LicenseFeatures.Staging))
                        break;

                    throw new RestAccessDeniedException();
            }

            // Check if access is allowed
            if (!Authorized(context, AccessRights.Publish))
                throw new RestAccessDeniedException();

            // Publish package snapshot and return ID
            return Galdezo.Server.DAL.PackageSnapshots.Publish(data.ID, (byte) stage, context?.User?.ID, name, description);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public PackageSnapshot Publish(RestRequestContext request, PackageEntitlementStage stage, string name = null, string description = null)
        {
            // Extract Galdezo Environment context from request context (or null)
            var context = request?.Session as EnvironmentContext;

            // Publish package
            var snapshot = Publish(context, stage, name, description);

            // Return resolved proxy
            var parent = Parent as Package;
            return parent.Snapshots.Get(snapshot, CacheBehavior.Fresh);
        }

        #endregion

        #region Archive

        [RestOperation(Type = RestOperationKind.Action)]
        public PackageSnapshot Archive(RestRequestContext request)
        {
            // Extract Galdezo Environment context from request context (or null)
            var context = request?.Session as EnvironmentContext;

            // Check if access is allowed
            if (data.Type == (byte) PackageSnapshotType.Production ||
                data.Type == (byte) PackageSnapshotType.Production || Authorized(context, AccessRights.Archive) == false)
                throw new RestAccessDeniedException();

            // Archive package
            if (!Galdezo.Server.DAL.PackageSnapshots.Archive(data.ID))
                throw new RestBadRequestException(kv.elr("", 59396));

            // Return resolved proxy
            var parent = Parent as Package;
            return parent.Snapshots.Get(data.ID, CacheBehavior.Fresh);
        }
        #endregion

        [RestOperation(Type = RestOperationKind.Action)]
        public void Update(RestRequestContext request, string name, string description)
        {
            // Extract Galdezo Environment context from request context (or null)
            var context = request?.Session as EnvironmentContext;

            // Check if access is allowed
            if (Authorized(context, AccessRights.RetroModification) == false)
                throw new RestAccessDeniedException();

            // Create instance
            var package = new Galdezo.Server.DAL.PackageSnapshot(data.ID).InstanceSelf<Galdezo.Server.DAL.PackageSnapshot>(CacheAccess.ReadWrite);

            // Update name + description
            package.Name = name;
            package.Description = description;

            // Update package
            Galdezo.Server.DAL.PackageSnapshots.Modify(package);
        }


        #region Clone

        /// <summary>
        /// Clone package snapshot as a new package
        /// </summary>
        /// <param name="request">Rest request</param>
        /// <param name="name">Name of package</param>
        /// <param name="publish">Create and publish a snapshot</param>
        /// <returns>Package</returns>
        [RestOperation(Type = RestOperationKind.Action)]
        public Package Clone(RestRequestContext request, string name, PackageEntitlementStage publish = PackageEntitlementStage.Development)
        {
            // Check if we're publishing to a higher state than development, but doesn't have the right license
            switch (publish)
            {
                case PackageEntitlementStage.Production:
                    break;

                default:
                    if(Find<Zone>().License.HasFeature(LicenseFeatures.Staging) == false)
                        throw new RestAccessDeniedException();

                    break;
            }

            // Extract Galdezo Environment context from request context (or null)
            var context = request.Session as EnvironmentContext;

            // Resolve zone
            var zone = Find<Zone>();

            // Check if access is granted
            if (!context.Authorized(zone, typeof(Package), AccessRights.Create))
                throw new RestAccessDeniedException();

            // Peform inside cache scope (once)...
            using (new CacheScope(CacheBehavior.Fresh, CacheAccess.ReadWrite))
            {
                // Clone and acquire package container
                var package = CloneAsPackage(name, PackageEntitlementStage.Development, zone.ID, context?.User?.ID);

                // Remove management by netagent
                package.Unmanage(context.Elevated);

                // If publishing is required...
                if (publish != PackageEntitlementStage.Development)
                {
                    // Acquire snapshot (no need to fetch-details as we're only using the ID)
                    var snapshot = package.Snapshots.Get(context.Elevated, PackageEntitlementStage.Development, CacheBehavior.Fresh, CacheAccess.ReadWrite);

                    // Publish as specified stage
                    snapshot?.Publish(context.Elevated, publish);
                }

                // Return clone
                return package;
            }
        }

        internal Package CloneAsPackage(string name, PackageEntitlementStage stage = PackageEntitlementStage.Development, Guid? zone = null, string createdby = null, string description = null)
        {
            // Attempt to...
            try
            {
                return Entities.Get<Package>(
                    Galdezo.Server.DAL.PackageSnapshots.Clone(data.ID,
                        data.Parent,
                        name,
                        createdby,
                        (byte) stage,
                        zone,
                        description),
                    CacheBehavior.Fresh, CacheAccess.Default);
            }
            catch (DalException ex)
            {
                switch (ex)
                {
                    case DalDuplicateException dde:
                        throw new RestDuplicateResourceException(kv.elr("", 58105));
                    default:
                        throw;
                }
            }
        }
        

        #endregion

        #region Filters

        /// <summary>
        /// Evaluate filters for context
        ///
        /// If no filters are defined, the match returns true.
        /// </summary>
        /// <param name="context">Environment context</param>
        /// <param name="behavior">Cache behavior</param>
        /// <returns>Evaluation result</returns>
        public bool Match(EnvironmentContext context, CacheBehavior behavior)
        {
            using (new CacheScope(true, behavior, CacheAccess.Read))
            {
                // Acquire collection (if one exist)
                var collection = Filters;

                // Check if an environment exists
                if (collection == null)
                    return true;

                // Run match against context
                return collection.Match(context, behavior);
            }
        }

        #endregion

        #region Execution

        private VariableSet ResolveVariables(EnvironmentContext context, CacheBehavior behavior, Dictionary<string, object> values = null)
        {
            // Attempt to acquire variables set from snapshot
            var variables = new List<Variable>(Variables.List(behavior: behavior));

            // Check if request also contained variables
            if (values != null && values.Count > 0)
            {
                // Create new variable set based on the context, extended with snapshot and provided variables
                var set = new VariableSet(context.VariableSet);
                if (variables.Count > 0)
                    set.Set(variables);
                set.Set(values);
                return set;
            }

            // Check if variables exist (or not)
            if (variables.Count > 0)
            {
                // Create new variable set based on the context, extended with snapshot variables
                var set = new VariableSet(context.VariableSet);
                set.Set(variables);
                return set;
            }

            // Return provided context as there are nothing to update
            return context.VariableSet;
        }

        internal ActionResult Execute(EnvironmentContext context, ActionSetType type, string name, Dictionary<string,object> values, CacheBehavior behavior)
        {
            // Enter scope of elevated context
            using (new EnvironmentScope(context.Elevated))
            {
                // Enter scope of cache (with behaviour, public access)
                using (new CacheScope(true, behavior))
                {
                    // Acquire variable-set for snapshot when executing
                    var variables = ResolveVariables(context, behavior, values);

                    // Redirect request and return its request
                    return ActionSets.Execute(new PackageContext(context, (PackageEntitlementStage) data.Type, variables), type, name, behavior);
                }
            }
        }
        internal ActionResult Execute(PackageContext context, ActionSetType type, string name, CacheBehavior behavior)
        {
            // Redirect request and return its request
            return ActionSets.Execute(new PackageContext(context, ResolveVariables(context.Environment, behavior)), type, name, behavior);
        }

        #endregion
    }
}
