/*
 * Exposes a deployment through the REST layer as a wrapper over a package of the deployment type,
 * with most properties reading and writing the package directly. Commit, delete, Set and the
 * Filters setter each require authorization. Filters live on the package's development-stage
 * snapshot, which Set, the Filters setter and Clone create when it is missing, and the first
 * commit also adds an empty snapshot. Deleting turns a referenced-package failure into a REST
 * error, and Clone copies the development snapshot into a new package in the enclosing zone.
 */
using System;
using Galdezo.Cache;
using Galdezo.Server.DAL;
using Galdezo.Rest;
using Galdezo.DAL;

namespace Galdezo.Server.BLL
{
    public class Deployment : Entity<Guid>, IEntity, IEntityName, IEntityArchive
    {
        #region Variables

        /// <summary>
        /// ID, name, flags, deletion fields and parent are all read from or written to this
        /// package.
        /// </summary>
        protected readonly Package          package;
        private readonly   DeploymentActions actions;
        private readonly   DeploymentAssignments assignments;

        #endregion

        #region Constructors

        /// <summary>
        /// A new deployment starts as an enabled, non-offline, non-web package of type Deployment.
        /// </summary>
        public Deployment() : this(new Package(new DAL.Package() { Type = DAL.PackageType.Deployment, Offline = false, Web = false, Enabled = true }))
        {

        }

        /// <summary>
        /// Wraps an existing package, such as the one Clone returns; the action and assignment
        /// collections are created against this instance.
        /// </summary>
        internal Deployment(Package package)
        {
            this.package = package;
            this.actions = new DeploymentActions(this);
            this.assignments = new DeploymentAssignments(this);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Only the Filters segment, matched case-insensitively, is handled here; every other
        /// segment goes to the base implementation after the same PUT check.
        /// </summary>
        protected internal override void Set(EnvironmentContext context, string segment, IRestEntity entity)
        {
            if (Authorized(context, RestOperationVerb.PUT))
            {
                // Filters Changed
                if (String.Equals(segment, nameof(Filters), StringComparison.OrdinalIgnoreCase))
                {
                    using (new EnvironmentScope(context.Elevated))
                    {
                        // The development-stage snapshot owns the filters; it is created when
                        // missing so the filter collection always has a parent.
                        PackageSnapshot snapshot = package.Snapshots.Select(PackageEntitlementStage.Development);

                        // Create Snapshot if Missing
                        if (snapshot == null)
                        {
                            package.Snapshots.Add(snapshot = new PackageSnapshot());
                        }

                        // Handle Filter Collection
                        if (entity is FilterCollectionEntity)
                        {
                            ((FilterCollectionEntity)entity).ParentID = snapshot.ID;
                            // Setting ParentID to the snapshot ID attaches the posted collection
                            // to this deployment's snapshot; returning here skips base.Set for
                            // this segment.
                            return;
                        }

                        // Not Supported
                        throw new NotSupportedException();
                    }
                }

                // Base
                base.Set(context, segment, entity);
            }
            else
            {
                throw new RestAccessDeniedException();
            }
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (Authorized(context, RestOperationVerb.DELETE))
            {
                // Only a DalReferencedException is translated, into a REST error naming the
                // package. Other DAL errors are rethrown with their stack intact, and non-DAL
                // exceptions are not caught here.
                try
                {
                    package.Delete(context.Elevated);
                }
                catch (DalException e)
                {
                    // Referenced Delete
                    if (e is DalReferencedException)
                    {
                        throw new RestResourceReferencedException(package.Name);
                    }

                    // Pass Through
                    throw;
                }
            }
            else
            {
                throw new RestAccessDeniedException();
            }
        }

        protected override void InternalCommit(EnvironmentContext context)
        {
            // Read before Commit, so create reflects whether the package was new going in: a new
            // package needs CREATE rights and an existing one PUT.
            bool create = package.ObjectState == Galdezo.DAL.DataObjectState.New;
            // After the first successful commit an empty snapshot is added, so a new deployment
            // has one from the start.
            if (Authorized(context, create ? RestOperationVerb.CREATE : RestOperationVerb.PUT))
            {
                package.Commit(context.Elevated);

                // First Commit?
                if (create)
                {
                    package.Snapshots.Add(context.Elevated, new PackageSnapshot());
                }
            }
            else
            {
                throw new RestAccessDeniedException();
            }
        }

        #endregion

        #region Properties

        
        protected internal override AuthorizationType Authorization
        {
            get
            {
                return AuthorizationType.Self;
            }
        }

        [RestProperty()] public override Guid ID { get { return package.ID; } }
        [RestProperty(Required = true, Nullable = false, Searchable = true)] public string Name { get { return package.Name; } set { package.Name = value; } }
        [RestProperty()] public bool Enabled { get { return package.Enabled; } set { package.Enabled = value; } }
        
        [RestProperty(Searchable = true)] public string Description { get { return package.Description; } set { package.Description = value; } }
        /// <summary>
        /// Archived is not marked as a REST property, unlike the deletion fields next to it.
        /// </summary>
        public bool                         Archived { get { return package.Archived; } }
        [RestProperty()] public DateTime? DeletedAt { get { return package.DeletedAt; } }
        [RestProperty()] public Identity DeletedBy { get { return package.DeletedBy; } }
        [RestProperty()] public IdentityRef DeletedByRef { get { return package.DeletedByRef; } }
        [RestProperty()] public DeploymentActions Actions { get { return actions; } }

        [RestProperty()] public DeploymentAssignments Assignments { get { return assignments; } }

        /// <summary>
        /// Read under the current context's elevated form, or the system context when there is
        /// none. It returns null when no development snapshot exists, and unlike the setter it
        /// never creates one.
        /// </summary>
        [RestProperty()] public FilterCollectionEntity Filters { get
            {
                using (new EnvironmentScope(EnvironmentContext.Current?.Elevated ?? EnvironmentContext.System))
                {
                    return package.Snapshots.Select(PackageEntitlementStage.Development)?.Filters;
                
                }
            }
            set
            {
                // Filters ID
                Guid id = value.ParentID;

                // Check to Make sure its correct
                if (!id.Equals(Guid.Empty))
                {
                    // A posted collection must not carry a parent yet. This is checked before
                    // authorization, so a set ParentID fails with ArgumentException even for
                    // callers without PUT rights.
                    throw new ArgumentException("Filters ID must be empty for posting", nameof(id));
                }

                // Authorize Access
                if (!Authorized(EnvironmentContext.Current, RestOperationVerb.PUT))
                {
                    throw new RestAccessDeniedException();
                }

                // Get Snapshot
                using (new EnvironmentScope(EnvironmentContext.Current?.Elevated ?? EnvironmentContext.System))
                {
                    // Created on demand, then its filters are replaced by the posted collection.
                    PackageSnapshot snapshot = package.Snapshots.Select(PackageEntitlementStage.Development);
                    if ( snapshot == null)
                    {
                        package.Snapshots.Add(snapshot = new PackageSnapshot());
                    }

                    // Replace Filters
                    snapshot.Filters = value;
                }
            }
        }

        public override IEntity Parent { get { return package.Parent; } }

        /// <summary>
        /// Reads and writes the package's parent field directly.
        /// </summary>
        internal Guid PackageID { get { return package.parent; }  set { package.parent = value; } }

        internal Package _Package { get { return package; } }

        [RestOperation(Type = RestOperationKind.Action)]
        public Deployment Clone(RestRequestContext request, string name)
        {
            // The request session must be an EnvironmentContext for the calls below to work.
            EnvironmentContext context = request.Session as EnvironmentContext;
            PackageSnapshot snapshot;
            using ( new EnvironmentScope(context.Elevated) )
            {
                // Get Snapshot
                snapshot = package.Snapshots.Select(PackageEntitlementStage.Development);
                if (snapshot == null)
                {
                    package.Snapshots.Add(snapshot = new PackageSnapshot());
                }
            }
            
            // Authorize Create
            Zone zone = this.Find<Zone>();
            // The CREATE check is made against the enclosing zone for the Deployment type, not
            // against this deployment. Example: cloning with a given name yields a
            // development-stage package in that zone that records the current user's ID, or null
            // when there is no user.
            if (!context.Authorized(zone, typeof(Deployment), RestOperationVerb.CREATE))
            {
                throw new RestAccessDeniedException();
            }

            // Return Clone
            return new Deployment(snapshot.CloneAsPackage(name, PackageEntitlementStage.Development, zone.ID, context.User?.ID, null));
        }
        #endregion
    }
}
