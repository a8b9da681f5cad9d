using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using WorkspaceItem = Galdezo.Server.DAL.WorkspaceItem;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Base class for all package related entities (workspace item based)
    /// </summary>
    public abstract class CatalogItem : Entity<string>, IRestEntity
    {
        /// <summary>
        /// Underlying ID
        /// </summary>
        protected string id;

        /// <summary>
        /// Workspace item object
        /// </summary>
        protected readonly DAL.WorkspaceItem data;

        /// <summary>
        /// Rating summary
        /// </summary>
        private readonly PackageRatingSummary rating;

        /// <summary>
        /// Authorization of the collection
        /// </summary>
        protected internal override AuthorizationType Authorization { get { return AuthorizationType.Self; } }

        /// <summary>
        /// Workspace item ID
        /// </summary>
        [RestProperty]
        public override string ID { get { return id; } }

        /// <summary>
        /// Package icon
        /// </summary>
        [RestProperty]
        public virtual Content Icon { get; set; }

        /// <summary>
        /// Item name
        /// </summary>
        [RestProperty(Searchable = true)]
        public virtual string Name { get; }

        /// <summary>
        /// Item type
        /// </summary>
        [RestProperty]
        public virtual string Type { get; }

        /// <summary>
        /// Display name
        /// </summary>
        [RestProperty(Searchable = true)]
        public virtual string DisplayName { get; set; }

        /// <summary>
        /// Excerpt
        /// </summary>
        [RestProperty(Searchable = true)]
        public virtual string Excerpt { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        [RestProperty(Searchable = true, Markdown = true)]
        public virtual string Description { get; set; }

        /// <summary>
        /// Website
        /// </summary>
        [RestProperty]
        public virtual string Website { get; set; }

        /// <summary>
        /// Gets the rating
        /// </summary>
        [RestProperty]
        public PackageRatingSummary Rating { get { return rating; } }

        /// <summary>
        /// Gets the state of the package
        /// </summary>
        [RestProperty]
        public CatalogItemState State { get { return (CatalogItemState)data.State; } }

        /// <summary>
        /// Determines if this package is web enabled
        /// </summary>
        [RestProperty]
        public virtual bool Web { get; }

        /// <summary>
        /// Is this a featured package
        /// </summary>
        [RestProperty]
        public virtual bool Featured { get; }

        /// <summary>
        /// Trending score
        /// </summary>
        [RestProperty]
        public virtual float TrendingScore { get; }

        /// <summary>
        /// Popularity score
        /// </summary>
        [RestProperty]
        public virtual float PopularScore { get; }

        /// <summary>
        /// Gets the licensing information
        /// </summary>
        [RestProperty]
        public virtual PackageLicenseInfo Licensing { get; }

        /// <summary>
        /// Gets the package snapshot (if any)
        /// </summary>
        [RestProperty]
        public PackageSnapshotSummary Snapshot { get; protected set; }

        /// <summary>
        /// Gets the parent object
        /// </summary>
        public override IEntity Parent
        {
            get
            {
                return Entities.Get<Workspace>(EnvironmentContext.Current?.Elevated, data.Parent);
            }
        }

        /// <summary>
        /// Gets the ID of the parent workspace
        /// </summary>
        internal Guid ParentReferenceKeyValue { get { return data.Parent; } }

        /// <summary>
        /// Gets the collection package tags
        /// </summary>
        [RestProperty]
        public CatalogItemTags Tags { get; }

        /// <summary>
        /// Gets the package reviews
        /// </summary>
        [RestProperty]
        public CatalogReviews Reviews { get; }

        /// <summary>
        /// Gets the package questions
        /// </summary>
        [RestProperty]
        public CatalogQuestions Questions { get; }

        /// <summary>
        /// Gets the package media
        /// </summary>
        [RestProperty]
        public CatalogMediaCollection Media { get; }

        /// <summary>
        /// Gets the package shortcuts
        /// </summary>
        [RestProperty]
        public CatalogShortcuts Shortcuts { get; }

        /// <summary>
        /// Gets a reference to the source object
        /// </summary>
        [RestProperty]
        public EntityRef Source { get; protected set; }

        /// <summary>
        /// Gets the timestamp when this package entry was created
        /// </summary>
        [RestProperty]
        public virtual DateTime CreatedAt { get { return DateTime.MinValue; } }

        /// <inherits />
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Full)
                yield return new RestBooleanAnnotation(Tools.doaJ(57740), Authorized(request.Session as EnvironmentContext, Tools.doaJ(57740)));

            yield return new RestBooleanAnnotation(Tools.doaJ(13805), Authorized(request.Session as EnvironmentContext, Tools.doaJ(14032)));

            foreach (var an in base.GetAnnotations(request))
                yield return an;
        }

        /// <summary>
        /// Creates a new catalog item
        /// </summary>
        /// <param name="c"></param>
        internal CatalogItem(DAL.WorkspaceItem c)
        {
            data = c;
            rating = new PackageRatingSummary(c.Rating, c.PersonalRating);

            Tags = new CatalogItemTags(this);
            Reviews = new CatalogReviews(this);
            Questions = new CatalogQuestions(this);
            Media = new CatalogMediaCollection(this);
            Shortcuts = new CatalogShortcuts(this);
        }

        /// <inherits />
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action.Equals(Tools.doaJ(13846)))
                return false;

            if (action.Equals(Tools.doaJ(13774)))
                return false;

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Requests a change of availability of this package
        /// </summary>
        /// <param name="request"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        [RestOperation(Type = RestOperationKind.Action)]
        public abstract CatalogItemState Request(RestRequestContext request, string reason = null);

        /// <summary>
        /// Cancels the availability request
        /// </summary>
        /// <param name="request"></param>
        [RestOperation(Type = RestOperationKind.Action)]
        public virtual void Cancel(RestRequestContext request) { }

        /// <inherits />
        IRestEntity IRestEntity.Patch(RestRequestContext context, RestEntry body)
        {
            var env = context.Session as EnvironmentContext;

            if (data.ObjectState == DataObjectState.ReadOnly)
                throw new InvalidOperationException(Tools.doaJ(13833));

            if (!Authorized(env, Tools.doaJ(15148)))
                throw new RestAccessDeniedException();

            body.Update(this);
            Commit(env);
            return this;
        }

        /// <summary>
        /// Internal commit
        /// </summary>
        /// <param name="context"></param>
        /// <param name="state"></param>
        protected internal virtual void InternalCommit(EnvironmentContext context, DataObjectState state) { throw new RestAccessDeniedException(); }

        /// <inherits />
        protected sealed override void InternalCommit(EnvironmentContext context)
        {
            if (data.ObjectState == DataObjectState.ReadOnly)
                throw new InvalidOperationException(Tools.doaJ(13803));

            InternalCommit(context, data.ObjectState);
        }
    }
}
