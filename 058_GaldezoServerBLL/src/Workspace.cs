using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Server.DAL;
using Galdezo.Template;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Representation of a workspace.
    /// </summary>
    public class Workspace : Entity<Guid, DAL.Workspace>, IRestExtendable
    {
        private readonly RestExtensionManager extensions = new RestExtensionManager(Database.Model);

        internal Workspace(DAL.Workspace instance) : base(instance)
        {
            // Nothing to do
        }

        /// <summary>
        /// Identity of the workspace owner.
        /// </summary>
        internal string Identity => data.Identity;

        /// <summary>
        /// Last accessed date.
        /// </summary>
        internal DateTime LastAccessed => data.LastAccessed;

        /// <summary>
        /// User of this workspace.
        /// </summary>
        [RestProperty]
        public User User => (Parent as Zone).Identities.Get(data.Identity, CacheBehavior.Valid) as User;

        /// <summary>
        /// Parent entity of this instance.
        /// </summary>
        public override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent);

        /// <summary>
        /// ID of the parent of this workspace.
        /// </summary>
        internal Guid parent => data.Parent;

        /// <summary>
        /// Settings for this workspace.
        /// </summary>
        [RestProperty]
        public Settings Settings
        {
            get
            {
                var contexts = EnvironmentContext.Current.Contexts;
                var ids = new Guid[contexts.Count + 3];
                var index = 0;

                ids[index++] = ID;

                foreach (var context in contexts)
                    ids[index++] = context.ID;

                ids[index++] = data.Parent;
                ids[index++] = Database.System.ID;

                return Settings.Instance(ids, SettingPlacement.Workspace);
            }
        }

        /// <summary>
        /// Views for this workspace.
        /// </summary>
        [RestProperty]
        public Views Views => Views.Load(new Guid[] { ID });

        /// <summary>
        /// Gets the packages added to this workspace.
        /// </summary>
        [RestProperty]
        public PersonalPackages Packages => PersonalPackages.ForOwner(new EntityRef(ID, EntityType.Workspace));

        /// <summary>
        /// Credentials for this workspace.
        /// </summary>
        [RestProperty]
        public WorkspaceCredentials Credentials => WorkspaceCredentials.Instance(ID);

        /// <summary>
        /// Approvals for this workspace.
        /// </summary>
        [RestProperty]
        public WorkspaceApprovals Approvals => WorkspaceApprovals.Instance(ID);

        /// <summary>
        /// Entity catalog for this workspace.
        /// </summary>
        [RestProperty]
        public CatalogItems Catalog => CatalogItems.Instance(ID);

        /// <summary>
        /// Tasks belonging to this workspace.
        /// </summary>
        [RestProperty]
        public WorkspaceItems Items => WorkspaceItems.ForWorkspace(ID);

        /// <summary>
        /// Teams in this workspace.
        /// </summary>
        [RestProperty]
        public WorkspaceTeams Teams => WorkspaceTeams.ForWorkspace(ID);

        /// <summary>
        /// Tags in this workspace.
        /// </summary>
        [RestProperty]
        public WorkspaceTags Tags => WorkspaceTags.Get(ID);

        /// <summary>
        /// Context in which this workspace is visible.
        /// </summary>
        [RestProperty]
        public WorkspaceContexts Contexts => new WorkspaceContexts(this);

        /// <inheritdoc />
        RestExtensionManager IRestExtendable.Extensions => extensions;


        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Full)
            {
                var environment = request.Session as EnvironmentContext;
                yield return new RestBooleanAnnotation("Resettable", Authorized(environment, Permission.Administer));
            }

            foreach (var annotation in base.GetAnnotations(request))
                yield return annotation;
        }

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (environment?.Workspace?.ID.Equals(data.ID) == true)
            {
                // Anyone can retrieve the own workspace
                if (action.Equals(Permission.Read)) return false;
            }
            else if (action.Equals(Permission.IssuePersonal)) return false;

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Resets this workspace.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="settings"></param>
        [RestOperation(Type = RestOperationKind.Action)]
        public void Reset(RestRequestContext request, bool items = false, bool settings = false)
        {
            var environment = request.Session as EnvironmentContext;

            if (!Authorized(environment, Permission.Administer))
                throw new RestAccessDeniedException();

            Reset(items, settings);
        }

        internal void Reset(bool items, bool settings)
        {
            if (items)
                DAL.WorkspaceItems.Reset(ID);

            if (settings)
                DAL.Settings.Reset(ID);
        }

        /// <summary>
        /// Gets all relevant views for this type.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<View> GetViews(RestRequestContext request, EntityType type, string subType = null)
        {
            var environment = request.Session as EnvironmentContext;

            var specific = new List<View>();

            if (type == default(EntityType))
                yield break;

            foreach (var view in (Parent as Zone).Views.List(environment.Elevated))
            {
                if (view.Entity != type)
                    // This view does not relate to this entity type
                    continue;

                if (subType == null)
                {
                    if (view.Type == null)
                    {
                        // This is the most generic view possible, which is exactly what we're looking for
                        specific = null;

                        yield return view;
                    }
                }
                else if (view.Type == null)
                {
                    if (specific != null)
                        // We may not have a more specific view yet, add it to our temporary list just to be sure
                        specific.Add(view);
                }
                else if (string.Equals(view.Type, subType, StringComparison.OrdinalIgnoreCase))
                {
                    // This view matches containts the exact sub type we're looking for
                    specific = null;

                    yield return view;
                }
            }

            // Now we got through all global views, check the workspace specific ones
            foreach (var view in Views.List(environment))
            {
                if (view.Entity != type)
                    // This view does not relate to this entity type
                    continue;

                if (subType == null)
                {
                    if (view.Type == null)
                    {
                        // This is the most generic view possible, which is exactly what we're looking for
                        specific = null;

                        yield return view;
                    }
                }
                else if (view.Type == null)
                {
                    if (specific != null)
                        // We may not have a more specific view yet, add it to our temporary list just to be sure
                        specific.Add(view);
                }
                else if (string.Equals(view.Type, subType, StringComparison.OrdinalIgnoreCase))
                {
                    // This view matches containts the exact sub type we're looking for
                    specific = null;

                    yield return view;
                }
            }

            // Check if we still need to return our temporary list
            if (specific != null)
                foreach (var x in specific)
                    yield return x;
        }
    }
}
