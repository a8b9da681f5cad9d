/*
 * Wraps a workspace item and its package as a catalog entry for the REST layer. Most properties
 * read from or write to the cached package entity. Licensing is resolved freshly on each read. The
 * constructor picks the package snapshot that matches the workspace item's stage. Request and
 * Cancel check the item's state through IsAuthorized before calling the workspace item data layer.
 * Commits are only allowed for existing items and persist the package under the elevated context.
 */
using System;
using Galdezo.Rest;
using Galdezo.Common;
using Galdezo.Server;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class CatalogItemPackage : CatalogItem
    {
        /// <summary>
        /// Package entity supplied at construction; every wrapped property delegates to it, so
        /// edits through the setters stay in memory until InternalCommit persists them.
        /// </summary>
        protected readonly Package cachedEntity;
        /// <summary>
        /// Snapshot chosen for the workspace item's stage; null when no snapshot exists for that
        /// stage.
        /// </summary>
        protected readonly PackageSnapshot cachedSnapshot;

        internal Package Data
        {
            get { return cachedEntity; }
        }

        internal PackageSnapshot CurrentSnapshot
        {
            get { return cachedSnapshot; }
        }

        [RestProperty]
        public override Content Icon
        {
            get { return cachedEntity.Icon; }
            set { cachedEntity.Icon = value; }
        }

        [RestProperty(Searchable = true)]
        public override string Name
        {
            get { return cachedEntity.Name; }
        }

        [RestProperty]
        public override string Type
        {
            get { return cachedEntity.Type; }
        }

        [RestProperty(Searchable = true)]
        public override string DisplayName
        {
            // Falls back to the package Name when no display name is set, so clients never see a
            // null display name for a named package.
            get { return cachedEntity.DisplayName ?? cachedEntity.Name; }
            set { cachedEntity.DisplayName = value; }
        }

        [RestProperty(Searchable = true)]
        public override string Excerpt
        {
            get { return cachedEntity.Excerpt; }
            set { cachedEntity.Excerpt = value; }
        }

        [RestProperty(Searchable = true, Markdown = true)]
        public override string Description
        {
            get { return cachedEntity.Description; }
            set { cachedEntity.Description = value; }
        }

        [RestProperty]
        public override string Website
        {
            get { return cachedEntity.Website; }
            set { cachedEntity.Website = value; }
        }

        [RestProperty]
        public override bool Web
        {
            get { return cachedEntity.Web; }
        }

        [RestProperty]
        public override bool Featured
        {
            get { return cachedEntity.Featured; }
        }

        [RestProperty]
        public override float PopularScore
        {
            // Scores come from the package's metadata stats.
            get { return cachedEntity.Metadata.Stats.PopularScore; }
        }

        [RestProperty]
        public override float TrendingScore
        {
            get { return cachedEntity.Metadata.Stats.TrendingScore; }
        }

        [RestProperty]
        public override DateTime CreatedAt
        {
            get { return cachedEntity.CreatedAt; }
        }

        [RestProperty]
        public override PackageLicenseInfo Licensing
        {
            get
            {
                // A null Zone or license yields null licensing rather than an error.
                var alliance = cachedEntity.Find<Zone>();
                if (alliance == null)
                    return null;

                // The license lookup bypasses the cache, so each read of this property reflects
                // the current license state.
                var license = alliance.Licenses.GetActualLicense(EnvironmentContext.Current, cachedEntity.ID, Galdezo.Cache.CacheBehavior.Bypass);
                if (license == null)
                    return null;

                return new PackageLicenseInfo(license);
            }
        }

        internal CatalogItemPackage(DAL.WorkspaceItem workspaceItem, Package package)
            : base(workspaceItem)
        {
            id = workspaceItem.ID.ToString();
            cachedEntity = package;
            // The workspace item's Stage is cast to PackageEntitlementStage to select the
            // snapshot, using a valid cached copy when available.
            cachedSnapshot = cachedEntity.Snapshots.Select((PackageEntitlementStage)workspaceItem.Stage, Galdezo.Cache.CacheBehavior.Valid, Galdezo.Cache.CacheAccess.Default);
            // The summary is only built when a snapshot was found; otherwise Snapshot keeps
            // whatever the base class left it as.
            if (cachedSnapshot != null)
                Snapshot = new PackageSnapshotSummary(cachedSnapshot);

            Source = new EntityRef(cachedEntity.parent, (EntityType)workspaceItem.Source);
        }

        /// <summary>
        /// Adds state rules on top of the base check. "item:force" is always allowed.
        /// "item:request" needs Available or Approval state, and "item:cancel" needs Pending. For
        /// example, a Pending item asked for "item:request" is refused here without consulting the
        /// base class.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action.Equals("item:force"))
                return true;

            if (action.Equals("item:request") && !(State == CatalogItemState.Available || State == CatalogItemState.Approval))
                return false;

            if (action.Equals("item:cancel") && State != CatalogItemState.Pending)
                return false;

            return base.IsAuthorized(environment, action);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public override CatalogItemState Request(RestRequestContext request, string reason = null)
        {
            EnvironmentContext context = request.Session as EnvironmentContext;

            if (!Authorized(context, "item:request"))
                throw new RestAccessDeniedException();

            // Entitlements are read fresh from the elevated context, so the publish mode is
            // checked against current data.
            var security = PackageEntitlements.Get(context.Elevated, this.data.ID, Galdezo.Cache.CacheBehavior.Fresh);

            // Items published as Workspace or Forced cannot be requested, and neither can items
            // with no entitlement record.
            if ((security == null) || (security.Publish == (byte)PackageEntitlementPublish.Workspace) || (security.Publish == (byte)PackageEntitlementPublish.Forced))
                throw new RestAccessDeniedException();

            // The data layer returns the resulting state as a value that is cast to
            // CatalogItemState.
            return (CatalogItemState)Galdezo.Server.DAL.WorkspaceItems.Request(this.data.Parent, (ItemInput)security, reason);
        }
        
        [RestOperation(Type = RestOperationKind.Action)]
        public override void Cancel(RestRequestContext request)
        {
            EnvironmentContext context = request.Session as EnvironmentContext;

            if (!Authorized(context, "item:cancel"))
                throw new RestAccessDeniedException();

            // A false result from the data layer becomes a bad request error instead of a silent
            // no-op.
            if (!Galdezo.Server.DAL.WorkspaceItems.Cancel(this.data.Parent, this.data.ID))
                throw new RestBadRequestException("The item could not be cancelled.");
        }

        protected internal override void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state)
        {
            // New objects are rejected outright, so this wrapper can only update an existing
            // package and never create one; updates also need "package:modify".
            if (state == Galdezo.DAL.DataObjectState.New || (!Authorized(context, "package:modify")))
                throw new RestAccessDeniedException();

            cachedEntity.Commit(context.Elevated);
        }
    }
}
