/*
 * Wraps a DAL package entitlement record, keyed by parent package guid and identity ID, as a
 * business entity. Icons and events are kept in their own fields. Initialize copies them out of
 * the record, parsing events from a JSON string, and UpdateData writes them back before every
 * database write. InternalCommit, UpdateInternal and InternalDelete run license and/or
 * authorization checks, then call DAL.PackageEntitlements, turning duplicate and referenced DAL
 * errors into REST exceptions. Authorization is done through the parent, but callers without a
 * system token are refused read and set on managed entitlements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    ///<summary>Provide access to a single package entitlement.</summary>
    public class PackageEntitlement : Entity<String,DAL.PackageEntitlement>, IEntity
    {
        /// <summary>Initializes a new instance of the <see cref="PackageEntitlement"/> class.</summary>
        public PackageEntitlement() : base(new DAL.PackageEntitlement() { Stage = (Byte)PackageEntitlementStage.Production, Publish = (Byte)PackageEntitlementPublish.Workspace })
        {
        }

        /// <summary>Initializes a new entitlement of an identity.</summary>
        internal PackageEntitlement(string identity) : this()
        {
            // The record's ID holds the identity ID, which InternalDelete pairs with the parent
            // guid to remove the row.
            data.ID = identity;
        }

        /// <summary>Initializes a new entitlement from a connector's entitlement.</summary>
        internal PackageEntitlement(Galdezo.Server.Connector.Entitlement entitlement) : this(entitlement.Identity.ID)
        {
            // Only the stage goes through a mapping call. Publish and each event's fields are cast
            // directly, so those connector and BLL enum values must match numerically.
            Stage = Connector.GetEntitlementStage(entitlement.Stage);
            Approver = entitlement.Approver;
            Publish = (PackageEntitlementPublish)entitlement.Publish;
            Icons.Desktop = entitlement.Icons.Desktop;
            Icons.StartMenu = entitlement.Icons.StartMenu;
            Icons.Taskbar = entitlement.Icons.Taskbar;
            // ToArray runs the projection once, so the stored array does not re-read the
            // connector's events later.
            Events = entitlement.Events.Select(e => new PackageEntitlementEvent { ActionSet = (ActionSetType)e.ActionSet, Collection = e.Collection, Type = (PackageEvent)e.Type }).ToArray();
        }

        // The actions checked on an entitlement.
        internal const string ActionRead = "read";
        /// <summary>
        /// Used only in IsAuthorized, where managed entitlements refuse it to non-system callers.
        /// </summary>
        internal const string SetAction = "set";
        internal const string ActionCreate = "create";
        internal const string ActionModify = "modify";
        internal const string ActionDelete = "delete";

        /// <summary>Initializes a new instance of the <see cref="PackageEntitlement"/> class from a database instance.</summary>
        /// <param name="entitlement">The entitlement to construct from.</param>
        internal PackageEntitlement(DAL.PackageEntitlement entitlement)
            : base(entitlement)
        {
            // A new record has nothing stored to read yet, so icons and events keep their
            // field-initializer defaults: empty icons and a zero-length array.
            if (entitlement.ObjectState == DataObjectState.New)
                return;

            Initialize();
        }

        /// <see cref="Entity.Authorization"/>
        protected internal override AuthorizationType Authorization
        {
            // Authorization is parent-based; the Parent property below resolves the owning
            // package.
            get { return AuthorizationType.Parent; }
        }

        /// <see cref="BLL.Entity{T}.IsAuthorized"/>
        protected internal override Boolean IsAuthorized(EnvironmentContext environment, String action)
        {
            // The cast gives null for any token that is not an AccessTokenSystem, and also when
            // Token is null, so both count as non-system.
            var system = environment.Token as AccessTokenSystem;

            // Non-system callers get false for read and set on a managed entitlement without
            // consulting the base check. Create, modify and delete, and every action on unmanaged
            // entitlements, fall through to the base check.
            if (system == null && data.Managed)
            {
                switch (action)
                {
                    case ActionRead:
                        return false;
                    case SetAction:
                        return false;
                }
            }

            return base.IsAuthorized(environment, action);
        }

        /// <summary>Initializes the entitlement.</summary>
        protected void Initialize()
        {
            Icons.Desktop = data.Desktop;
            Icons.StartMenu = data.StartMenu;
            Icons.Taskbar = data.Taskbar;

            // A null or empty column, a JSON result of null, or a null Events inside it all end in
            // an empty array, so Events is never null right after Initialize.
            if (String.IsNullOrEmpty(data.Events))
                Events = new PackageEntitlementEvent[0];
            else
                Events = JsonSerializer.FromString<PackageEntitlementEvents>(data.Events, System.Contract)?.Events ?? new PackageEntitlementEvent[0];
        }


        /// <summary>Gets or sets the identity.</summary>
        [RestProperty(Required = true, Nullable = false, Access = RestPropertyAccessFlags.Default)]
        public Identity Identity
        {
            get
            {
                // Resolved on every get from the zone's identity cache using the stored ID, not
                // held in a field.
                return this.Find<Zone>()
                    .Identities.Get(data.ID, CacheBehavior.Valid);
            }
            set
            {
                // The identity forms part of the record's key, so it can be assigned only before
                // the first commit; after that, setting it throws.
                if (data.ObjectState != DataObjectState.New)
                    throw new ArgumentException("Identity can only be specified when creating new entitlement.", "identity");

                data.ID = value.ID;
            }
        }

        /// <summary>Gets the identity reference.</summary>
        [RestProperty]
        public IdentityRef IdentityRef
        {
            get
            {
                // Uses the system context rather than the caller's, so building the reference does
                // not depend on the caller's rights.
                return IdentityRef.Get(EnvironmentContext.System, data.ID);
            }
        }


        /// <summary>Gets or sets the publish.</summary>
        [RestProperty]
        public PackageEntitlementPublish Publish
        {
            get { return (PackageEntitlementPublish)data.Publish; }
            set { data.Publish = (Byte)value; }
        }

        /// <summary>Gets or sets the stage.</summary>
        [RestProperty]
        public PackageEntitlementStage Stage
        {
            get { return (PackageEntitlementStage)data.Stage; }
            set { data.Stage = (Byte)value; }
        }

        /// <summary>Gets or sets a package can be entitled autmatically.</summary>
        [RestProperty]
        public Boolean Managed
        {
            get { return data.Managed; }
            internal set { data.Managed = value; }
        }

        /// <summary>Gets or sets a value indicating whether [approver].</summary>
        [RestProperty]
        public Boolean Approver
        {
            get { return data.Approver; }
            set { data.Approver = value; }
        }

        /// <summary>Gets or sets the icons.</summary>
        [RestProperty(Nullable = false)]
        public PackageEntitlementIcons Icons
        {
            get { return icons; }
            set { icons = value; }
        }

        /// <summary>
        /// Changes here stay in memory until UpdateData copies them into the record during a commit
        /// or UpdateInternal.
        /// </summary>
        PackageEntitlementIcons icons = new PackageEntitlementIcons();

        /// <summary>Gets or sets the events.</summary>
        [RestProperty(Nullable = false)]
        public PackageEntitlementEvent[] Events
        {
            get { return events; }
            set { events = value; }
        }

        /// <summary>
        /// Like icons, this array reaches the record only as JSON written by UpdateData.
        /// </summary>
        PackageEntitlementEvent[] events = new PackageEntitlementEvent[0];

        /// <see cref="Entity{S}.Parent"/>
        public override IEntity Parent
        {
            // Looks the package up in the elevated version of the current context. If there is no
            // current context, the null-conditional passes null.
            get { return Entities.Get<Package>(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Valid); }
        }

        /// <summary>
        /// Same guid that Parent resolves and that InternalDelete uses as the first key part.
        /// </summary>
        internal Guid Package
        {
            get { return data.Parent; }
            set { data.Parent = value; }
        }

        /// <summary>Copies icons and events to the database instance.</summary>
        void UpdateData()
        {
            data.Desktop = Icons.Desktop;
            data.StartMenu = Icons.StartMenu;
            data.Taskbar = Icons.Taskbar;
            // Events are wrapped in a PackageEntitlementEvents object, so the stored JSON has the
            // same shape that Initialize parses back.
            data.Events = JsonSerializer.ToString(new PackageEntitlementEvents()
                {
                    Events = Events
                }, System.Contract);
        }

        /// <summary>Commits packages to database.</summary>
        /// <param name="context">The context.</param>
        /// <param name="state">The state to commit.</param>
        /// <exception cref="RestAccessDeniedException"></exception>
        /// <exception cref="RestDuplicateResourceException"></exception>
        /// <exception cref="RestResourceConflictException"></exception>
        /// <exception cref="RestResourceNotFoundException"></exception>
        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // Any stage other than Production needs the ClientIcons license feature. This check
            // runs before authorization and throws the same access-denied exception.
            if (Stage != PackageEntitlementStage.Production && !this.Find<Zone>().License.HasFeature(GaldezoFeatures.ClientIcons))
                throw new RestAccessDeniedException();

            // A new record is checked for create and an existing one for modify.
            if (!Authorized(context, state == DataObjectState.New ? ActionCreate : ActionModify))
                throw new RestAccessDeniedException();

            // Must run before the DAL call, or the record would hold stale icons and events.
            UpdateData();

            try
            {
                if (state == DataObjectState.New)
                {
                    DAL.PackageEntitlements.Add(data);
                    // Re-reads icons and events from the freshly written record, so the in-memory
                    // events become the copy parsed back from the serialized JSON.
                    Initialize();
                }
                else
                    DAL.PackageEntitlements.Modify(data);
            } catch (DalException ex)
            {
                // A second entitlement for the same package and identity surfaces as a REST
                // duplicate; any other DalException is rethrown unchanged below.
                if (ex is DalDuplicateException)
                    throw new RestDuplicateResourceException("Package{} identity combination already exists.");

                throw;
            }
        }
        
        /// <summary>
        /// Internal write path: it checks the license but not authorization, and it uses Set
        /// instead of choosing between Add and Modify.
        /// </summary>
        internal void UpdateInternal()
        {
            if (Stage != PackageEntitlementStage.Production && !this.Find<Zone>().License.HasFeature(GaldezoFeatures.ClientIcons))
                throw new RestAccessDeniedException();

            UpdateData();
            DAL.PackageEntitlements.Set(data);
        }

        /// <summary>
        /// Opt-out serialization includes every public member unless it is excluded; Events
        /// defaults to an empty array when absent.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        class PackageEntitlementEvents
        {
            public PackageEntitlementEvent[] Events { get; set; } = new PackageEntitlementEvent[0];
        }

        /// <summary>Removes object from database.</summary>
        /// <param name="context">The context to remove in.</param>
        /// <exception cref="RestAccessDeniedException"></exception>
        /// <exception cref="RestResourceNotFoundException"></exception>
        /// <exception cref="RestResourceReferencedException"></exception>
        protected override void InternalDelete(EnvironmentContext context)
        {
            // Deleting is checked against the delete action.
            if (!Authorized(context, ActionDelete))
                throw new RestAccessDeniedException();

            try
            {
                // The row is identified by the pair of parent package guid and identity ID.
                DAL.PackageEntitlements.Remove(data.Parent, data.ID);
            }
            catch (DalException ex)
            {
                // A row still referenced elsewhere cannot be removed and is reported as a REST
                // referenced error; other DAL errors are rethrown as they are.
                if (ex is DalReferencedException)
                    throw new RestResourceReferencedException("Package entitlement is still used, unable to delete.");

                throw;
            }
        }
    }
}
