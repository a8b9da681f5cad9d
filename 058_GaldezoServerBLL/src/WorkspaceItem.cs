/*
 * Wraps one stored workspace item record together with its package, selected snapshot and optional
 * shortcut, and exposes them as a REST entity whose properties mostly read through to those
 * objects. The constructor fixes every derived value once, so later reads don't touch storage.
 * Mutations go through the DAL record: property setters and the Patch entry point change it, the
 * base Commit path writes it, and the actions (Rename, Move, Launch, Problem, Rate) call DAL
 * helpers directly. Authorization checks go through Authorized, and the IsAuthorized override adds
 * item-specific denials before deferring to the base rules.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.BLL.TaskHandlers;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    // Data source items are used to describe the status of a package in the entitlement cycle.
    public class WorkspaceItem : Entity<string>, Rest.IRestEntity
    {
        /// <summary>
        /// Backing record for per-user state such as position, favorite, auto-launch, launch count
        /// and alternative name; setters and DAL calls modify it in place.
        /// </summary>
        protected readonly DAL.WorkspaceItem data;
        /// <summary>
        /// The shortcut may be null, so members that read it use null-conditional access and fall
        /// back to the package.
        /// </summary>
        protected readonly Package cachedEntity;
        protected readonly PackageSnapshot cachedSnapshot;
        protected readonly PackageShortcut cachedShortcut;

        /// <summary>
        /// Built from the record ID and shortcut name, so two shortcuts of one item get distinct
        /// REST IDs.
        /// </summary>
        private readonly string id;
        private PackageRatingSummary rating;
        private WorkspaceItemIcons icons;
        /// <summary>
        /// Stays null when no snapshot could be chosen, and the Snapshot property then returns
        /// null.
        /// </summary>
        private readonly PackageSnapshotSummary snapshotSummary;
        private readonly EntityRef packageRef;
        private readonly EntityRef sourceRef;

        private readonly WorkspaceItemTags tags;


        [RestProperty]
        public override string ID { get { return this.id; } }

        [RestProperty]
        public Content Icon { get { return this.cachedShortcut?.Icon ?? this.cachedEntity.Icon; } }

        [RestProperty (Searchable = true)]
        public string Name { get { return this.cachedShortcut?.Name ?? this.cachedEntity.DisplayName ?? this.cachedEntity.Name; } }

        [RestProperty]
        public string Type { get { return this.cachedEntity.Type; } }

        public bool Editable { get { return this.data.Editable; } }

        [RestProperty (Searchable = true)]
        public string DisplayName { get { return this.data.AltName ?? this.Name; } }

        [RestProperty (Searchable = true)]
        public string Excerpt { get { return this.cachedEntity.Excerpt; } }

        [RestProperty (Searchable = true, Markdown = true)]
        public string Description { get { return this.cachedEntity.Description; } }

        [RestProperty (Searchable = true)]
        public string AlternativeName { get { return this.data.AltName; } }

        [RestProperty]
        public PackageRatingSummary Rating { get => this.rating; private set => this.rating = value; }

        [RestProperty]
        public WorkspaceItemIcons Icons { get => this.icons; private set => this.icons = value; }

        [RestProperty]
        public CatalogItemState State { get { return (CatalogItemState) this.data.State; } }

        [RestProperty]
        public bool Web { get { return this.cachedEntity.Web; } }

        public bool Offline { get { return this.cachedEntity.Offline; } }

        [RestProperty]
        public PackageSnapshotSummary Snapshot { get { return this.snapshotSummary; } }

        [RestProperty]
        public EntityRef Package { get { return this.packageRef; } }

        [RestProperty]
        public EntityRef Source { get { return this.sourceRef; } }

        public Package Entity { get { return this.cachedEntity; } }

        [RestProperty]
        public DateTime CreatedAt { get { return this.cachedEntity.CreatedAt; } }

        [RestProperty]
        public int? Position { get { return this.data.Position; } }

        /// <summary>
        /// No snapshot gives false; a record with no stored snapshot gives true; otherwise the item
        /// is new when the stored snapshot ID differs from the selected snapshot's ID, e.g. stored
        /// A with selected B gives true.
        /// </summary>
        [RestProperty]
        public bool New { get { Guid? g; return this.cachedSnapshot == null ? false : (g = this.data.Snapshot) != null ? !g.Value.Equals (this.cachedSnapshot.ID) : true; } }

        /// <summary>
        /// Needs a web package and a snapshot that matches the current environment; a null snapshot
        /// makes the comparison with true fail, so the item is disabled.
        /// </summary>
        [RestProperty]
        public bool Enabled { get { return this.Web && this.cachedSnapshot?.Match (EnvironmentContext.Current, Galdezo.Cache.CacheBehavior.Default) == true; } }

        [RestProperty]
        public bool AutoLaunch
        {
            // Reports false whenever the package cannot auto-launch, even if the user stored true.
            get { return this.data.AutoLaunch && this.cachedEntity.AutoLaunchable; }
            set
            {
                // The setter checks the "update" action, not "autolaunch", so the AutoLaunchable
                // rule in IsAuthorized does not apply here.
                if (!Authorized (EnvironmentContext.Current, "update"))
                    throw new RestAccessDeniedException ();

                this.data.AutoLaunch = value;
            }
        }

        [RestProperty]
        public bool Favorite
        {
            get { return this.data.Favorite; }
            set
            {
                if (!Authorized (EnvironmentContext.Current, "favorite"))
                    throw new RestAccessDeniedException ();

                this.data.Favorite = value;
            }
        }

        [RestProperty]
        public bool Repairable { get { return false; } }

        [RestProperty]
        public bool Installed { get { return false; } }

        [RestProperty]
        public bool Featured { get { return this.cachedEntity.Featured; } }

        [RestProperty]
        public int LaunchCount { get { return this.data.LaunchCount; } }

        [RestProperty]
        public DateTime? LastLaunch { get { return this.data.LastLaunch; } }

        /// <summary>
        /// The parent workspace is loaded with the elevated context; when there is no current
        /// context the null is passed on to Entities.Get.
        /// </summary>
        public override IEntity Parent { get { return Entities.Get<Workspace> (EnvironmentContext.Current?.Elevated, this.data.Parent); } }

        [RestProperty]
        public WorkspaceItemTags Tags { get => this.tags; }

        internal Guid ItemID { get { return this.data.ID; } }
        internal string ShortcutName { get { return this.data.Shortcut; } }
        internal string Collection { get { return this.cachedShortcut?.Collection; } }

        protected internal override AuthorizationType Authorization { get { return AuthorizationType.Self; } }

        internal WorkspaceItem (DAL.WorkspaceItem item, Package package, PackageSnapshot snapshot, PackageShortcut shortcut)
        {
            this.data = item;
            // Both parts of the ID are taken from the record, so the constructor needs a non-null
            // item.
            this.id = WorkspaceItems.GetItemId (item.ID, item.Shortcut);

            this.cachedEntity = package;
            // When no snapshot is passed in, one is selected from the package by the record's
            // entitlement stage, and the result can still be null.
            this.cachedSnapshot = snapshot ?? this.cachedEntity.Snapshots.Select ((PackageEntitlementStage) item.Stage);
            this.cachedShortcut = shortcut;

            if (this.cachedSnapshot != null) this.snapshotSummary = new PackageSnapshotSummary (this.cachedSnapshot);
            this.packageRef = EntityRef.Get (this.cachedEntity, EntityRefType.Name);
            // The source reference uses the package's parent together with the record's source
            // type; InternalDelete branches on that type.
            this.sourceRef = new EntityRef (this.cachedEntity.parent, (EntityType) item.Source);

            this.Icons = new WorkspaceItemIcons (item);
            this.Rating = new PackageRatingSummary (item.Rating, item.PersonalRating);
            // Tags receive the item itself and are created after every other field is assigned.
            this.tags = new WorkspaceItemTags (this);
        }

        protected override IEnumerable<IRestAnnotation> GetAnnotations (RestRequestContext request)
        {
            // The permission annotations are only emitted at full metadata; in every case the base
            // annotations follow.
            if (request.Metadata == ODataMetadataLevel.Full)
            {
                var session = request.Session as EnvironmentContext;

                yield return new Rest.Annotations.RestBooleanAnnotation ("webEnabled", this.Authorized (session, "run"));
                yield return new Rest.Annotations.RestBooleanAnnotation ("webInstall", this.Authorized (session, "webInstall"));
                yield return new Rest.Annotations.RestBooleanAnnotation ("webPackage", this.Authorized (session, "webPackage"));
                // This flag reflects the record's Editable value, not an authorization check.
                yield return new Rest.Annotations.RestBooleanAnnotation ("webUpdate", this.data.Editable);
            }

            foreach (var annotation in base.GetAnnotations (request))
                yield return annotation;
        }

        protected internal override bool IsAuthorized (EnvironmentContext environment, string action)
        {
            // Item-specific vetoes apply first; the base rules are consulted only when neither
            // veto fires.
            if (action.Equals ("autolaunch") && !this.cachedEntity.AutoLaunchable)
                return false;

            if (action.Equals ("remove") && !this.data.Removable)
                return false;

            return base.IsAuthorized (environment, action);
        }

        [RestOperation (Type = RestOperationKind.Action)]
        public void Rename (string name)
        {
            if (!Authorized (EnvironmentContext.Current, "update"))
                throw new RestAccessDeniedException ();

            DAL.WorkspaceItems.Rename (this.data, name);
        }

        [RestOperation (Type = RestOperationKind.Action)]
        public void Move (int position)
        {
            // Unlike Rename, this action performs no authorization check of its own before moving
            // the record.
            DAL.WorkspaceItems.Move (this.data, position);
        }

        [RestOperation (Type = RestOperationKind.Action)]
        public ActionResult Launch (RestRequestContext request, Dictionary<string, object> variables = null)
        {
            var context = request.Session as EnvironmentContext;

            // Stop the execution if the package is not found or not enabled and log the event as appropriate.
            if (!this.Enabled)
            {
                // The event payload carries the collection only when the shortcut has one;
                // otherwise null is logged.
                context.Zone.Events.Add (Database.ServerID, context.User.ID, EventType.LaunchPackage, EventStatus.Denied, this.ItemID, this.cachedShortcut?.Collection != null
                    ? new Dictionary<string, object> { ["collection"] = this.cachedShortcut?.Collection }
                    : null);

                throw new RestAccessDeniedException ();
            }

            // Run the package launch action set.
            ActionResult result = null;

            try
            {
                // The shortcut's collection, which may be null, and the caller's variables are
                // passed through to the launch action set.
                result = this.cachedSnapshot.Execute (context, ActionSetType.Launch, this.cachedShortcut?.Collection, variables, Galdezo.Cache.CacheBehavior.Default);
            }
            catch (Exception e)
            {
                // The full exception text is stored in the failure event before the error is
                // rethrown as a 500 that wraps the original exception.
                Dictionary<string, object> data = new Dictionary<string, object> { ["exception"] = e.ToString () };

                if (this.cachedShortcut?.Collection != null)
                    data["collection"] = this.cachedShortcut?.Collection;

                context.Zone.Events.Add (Database.ServerID, context.User.ID, EventType.LaunchPackage, EventStatus.Failed, this.ItemID, data);

                throw new RestException (HttpStatusCode.InternalServerError, "Package launching failed.", "The actions of the selected package failed to perform.", e);
            }

            // Log a successful event.
            context.Zone.Events.Add (Database.ServerID, context.User.ID, EventType.LaunchPackage, EventStatus.Success, this.ItemID, this.cachedShortcut?.Collection != null
                ? new Dictionary<string, object> { ["collection"] = this.cachedShortcut?.Collection }
                : null);

            // Update launch information of the item and track for statistical purposes.
            DAL.WorkspaceItems.DeferLaunched (this.data, this.cachedSnapshot.ID);
            // Usage counters are updated only after a successful launch, never on denied or failed
            // attempts.
            this.cachedEntity.Insights.Launched.Add (1);

            return result;
        }

        [RestOperation (Type = RestOperationKind.Action)]
        public void Problem (RestRequestContext request, string message)
        {
            var workspace = this.Parent as Workspace;
            var context = request.Session as EnvironmentContext;

            var device = context.Device;
            var user = context.User;

            var builder = new StringBuilder ();

            // This flag is computed once and controls both whether the contact table is added and
            // the last argument of SendMessage.Create.
            bool anonymous = !string.IsNullOrWhiteSpace (user.Mail) && workspace.Settings.GetValue<bool> (EnvironmentContext.System, "web.package.problem.anonymous");

            // Placeholder order differs from argument order: {1} is the current UTC date in long
            // date form, while {2} and {3} are the package name and display name.
            builder.AppendFormat ("<p><strong>{0}</strong> reported a problem with the package <strong>{2} ({3})</strong> at {1}.</p>", HtmlText (user.DisplayName ?? user.UserPrincipalName ?? user.Name), DateTime.UtcNow.ToLongDateString (), HtmlText (this.cachedEntity.Name), HtmlText (this.cachedEntity.DisplayName));

            // Each value goes through HtmlText, so user and device fields are HTML-encoded before
            // they enter the markup.
            if (!anonymous)
                builder.AppendFormat ("<table style=\"padding-top:.8rem;\"><tr><th align=\"left\">Name</th><td style=\"padding-left:.8rem;\">{0}</td></tr><tr><th align=\"left\">Job title</th><td style=\"padding-left:.8rem;\">{1}</td></tr><tr><th align=\"left\">Company</th><td style=\"padding-left:.8rem;\">{2}</td></tr><tr><th align=\"left\">Email</th><td style=\"padding-left:.8rem;\">{3}</td></tr><tr><th align=\"left\">Telephone</th><td style=\"padding-left:.8rem;\">{4}</td></tr><tr><th align=\"left\">Mobile</th><td style=\"padding-left:.8rem;\">{5}</td></tr></table>", HtmlText (user.DisplayName ?? user.UserPrincipalName ?? user.Name), HtmlText (user.JobTitle), HtmlText (user.Company), HtmlText (user.Mail), HtmlText (user.Telephone), HtmlText (user.Mobile));

            // Device details are added only when the session has a device.
            if (device != null)
                builder.AppendFormat ("<table style=\"padding-top:.8rem;\"><tr><th align=\"left\">Device ID</th><td style=\"padding-left:.8rem;\">{0}</td></tr><tr><th align=\"left\">Computer name</th><td style=\"padding-left:.8rem;\">{1}</td></tr><tr><th align=\"left\">Operating system</th><td style=\"padding-left:.8rem;\">{2} {3}</td></tr><tr><th align=\"left\">IP-address</th><td style=\"padding-left:.8rem;\">{4}</td></tr><tr><th align=\"left\">Launcher version</th><td style=\"padding-left:.8rem;\">{5}</td></tr></table>", HtmlText (device.ID), HtmlText (device.Name), HtmlText (device.Platform.Name), HtmlText (device.Platform.Version), HtmlText (device.Network.IP), HtmlText (device.Agent.Version));

            // Blank or whitespace-only messages add no paragraph.
            if (!string.IsNullOrWhiteSpace (message))
                builder.AppendFormat ("<p>{0}</p>", HtmlText (message));

            // The report is stored on the package through the elevated context, so recording it
            // does not depend on the user's own rights.
            this.cachedEntity.Problems.Add (context.Elevated, new MessageProblem { Subject = string.Format ("Problem report on package {0}", this.cachedEntity.Name), Content = builder.ToString () });

            // Send copy of problem to IT department, if there is an e-mail address.
            Setting setting = workspace.Settings.Get ("web.package.problem.mail");

            // With a blank or non-string setting value the report stays stored on the package only
            // and no mail is sent.
            if (string.IsNullOrWhiteSpace (setting.Value as string))
                return;

            // The same HTML body and subject that were stored are also mailed to the address in
            // the setting.
            SendMessage.Create (context, workspace.Parent as Zone, setting.Value.ToString (), builder.ToString (), string.Format ("Problem report on package {0}", this.cachedEntity.Name), false, anonymous);
        }

        private static string HtmlText (object value)
        {
            // The null-conditional call keeps a null value null instead of throwing.
            return WebUtility.HtmlEncode (value?.ToString ());
        }

        [RestOperation (Type = RestOperationKind.Action)]
        public int Rate (RestRequestContext request, int rating)
        {
            // The rating is clamped to 0 to 5 before the byte cast, so 7 becomes 5 and -2 becomes
            // 0.
            return DAL.PackageRatings.Set ((request.Session as EnvironmentContext).User.ID, this.data.ID, (byte) (rating < 0 ? 0 : rating > 5 ? 5 : rating));
        }

        protected internal void InternalCommit (EnvironmentContext context, DataObjectState state)
        {
            // The action name depends on the state: New maps to "modify" and any other state maps
            // to "new".
            if (!this.Authorized (context, state == DataObjectState.New ? "modify" : "new"))
                throw new RestAccessDeniedException ();

            DAL.WorkspaceItems.Modify (this.data);
        }

        protected sealed override void InternalCommit (EnvironmentContext context)
        {
            // ReadOnly marks a pending deletion here, so Commit rejects it and leaves deletion to
            // InternalDelete.
            if (this.data.ObjectState == DataObjectState.ReadOnly)
                throw new InvalidOperationException ("Data source items cannot be deleted with the Commit method.");

            // The record's own object state decides which authorization action the overload
            // checks.
            this.InternalCommit (context, this.data.ObjectState);
        }

        IRestEntity IRestEntity.Patch (RestRequestContext c, RestEntry d)
        {
            var context = c.Session as EnvironmentContext;

            // The ReadOnly check runs before authorization, so a record marked for deletion always
            // fails with InvalidOperationException.
            if (this.data.ObjectState == DataObjectState.ReadOnly)
                throw new InvalidOperationException ("Delition requests are not supported through REST on the data source items. Use revoke instead.");

            if (!this.Authorized (context, "patch"))
                throw new RestAccessDeniedException ();

            // The entry is applied through the property setters, so the checks in AutoLaunch and
            // Favorite also run, and then the base Commit runs.
            d.Update (this);
            this.Commit (context);

            return this;
        }

        protected override void InternalDelete (EnvironmentContext context)
        {
            // The "revoke" check runs before either removal path.
            if (!this.Authorized (context, "revoke"))
                throw new RestAccessDeniedException ();

            // Revocation of a workspace shortcut will require the immediate removal on all sessions.
            switch (this.Source.Type)
            {
                case EntityType.Workspace:
                case EntityType.Team:
                    // The package removal receives true and the user's ID, which is null when
                    // there is no context or user.
                    DAL.Packages.Remove (this.data.ID, true, context != null ? context.User?.ID : null);
                    break;

                default:
                    // For any other source type only this item's record is removed.
                    DAL.WorkspaceItems.Remove (this.data);
                    break;
            }
        }
    }
}
