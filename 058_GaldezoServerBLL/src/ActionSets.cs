/*
 * Business logic for the action sets under a package snapshot and for the actions inside each set.
 * ActionSets and Actions are per-parent collections obtained through Instance(parentId). Each one
 * turns DAL records into BLL objects through its static cache, hides items whose parent differs
 * and checks read or list authorization. At run time ActionSets.Execute tries the sets that match
 * a type and collection in Position order, and each ActionSet.Execute hands off to its Actions
 * collection, which runs the enabled actions whose filters match. In both loops the first non-null
 * ActionResult ends the run. ActionSet wraps the DAL record, checks frequency against type, and
 * guards create, write, delete and move with authorization.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Collection of the actions belonging to one action set, identified by parentId; instances
    /// come from Instance because the constructor is private.
    /// </summary>
    public class Actions : EntitySet<Guid, Action>
    {
        #region Fields
        
        /// <summary>
        /// Shared by every Actions instance whatever its parent; it converts DAL records into BLL
        /// Action objects for Get, GetById and List.
        /// </summary>
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.Action, Action> Cache = new EntityCache<Guid, DAL.Action, Action>(14400, 256);
        /// <summary>
        /// Id of the owning action set; it is stamped on new children, used by Get to reject
        /// actions from other sets and used to scope List.
        /// </summary>
        private readonly Guid parentId;

        #endregion

        #region Classes

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
        
        #endregion

        #region Static methods

        /// <summary>
        /// Factory for the collection of a given action set id; the lambda is what Singleton calls
        /// when it has to build a collection for that key.
        /// </summary>
        internal static Actions Instance(Guid id)
        {
            return Singleton<Guid, Actions>.Instance(id, key => new Actions(key));
        }

        #endregion

        #region Constructor

        private Actions(Guid pID)
        {
            parentId = pID;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Resolves the owning ActionSet through the Elevated form of the current context, or with
        /// a null context when none is current.
        /// </summary>
        protected override IEntity Parent => Entities.Get<ActionSet>(EnvironmentContext.Current?.Elevated, parentId, CacheBehavior.Default, CacheAccess.Read);

        #endregion

        #region Methods

        /// <summary>
        /// Attaches a new action to this set; the entity must arrive without a parent, so Add
        /// cannot move an action here from another set.
        /// </summary>
        public override void Add(EnvironmentContext context, Action entity)
        {
            var parent = entity.ParentID;

            // A non-empty ParentID means the caller set the hierarchy itself, and that is rejected
            // with ArgumentException instead of being overwritten.
            if (!parent.Equals(Guid.Empty))
            {
                throw new ArgumentException(Properties.Resources.ErrorCannotCreateHierarchy, Properties.Resources.EntityParent);
            }
            else
            {
                // Override the parent with the correct one.
                entity.ParentID = parentId;
            }

            // Add the child.
            entity.Commit(context);
        }

        /// <summary>
        /// Looks up an action by id alone, without checking which set owns it; returns null when
        /// the DAL finds nothing and throws when read access is denied.
        /// </summary>
        public static Galdezo.Server.BLL.Action GetById(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var action = Cache.Get(Galdezo.Server.DAL.Actions.Get(id, behavior, access));

            // Make sure the entity was found.
            if (action == null) { return null; }

            // Walk the parents and make sure the principal is authorized.
            if (!action.Authorized(context, AccessType.Read))
            {
                throw new RestAccessDeniedException();
            }

            return action;
        }

        /// <summary>
        /// Same lookup as GetById but scoped to this set: an action owned by another set yields
        /// null, as if not found, before any authorization check runs.
        /// </summary>
        public override Galdezo.Server.BLL.Action Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var action = Cache.Get(Galdezo.Server.DAL.Actions.Get(id, behavior, access));

            // Make sure the entity was found, and make sure the entity belongs to the right parent.
            if (action == null || !action.ParentID.Equals(parentId)) { return null; }

            // Walk the parents and make sure the principal is authorized.
            if (!action.Authorized(context, AccessType.Read))
            {
                throw new RestAccessDeniedException();
            }

            return action;
        }

        /// <summary>
        /// Iterator, so the DAL read and the authorization filter run only when the sequence is
        /// enumerated; yields only the actions the principal may list.
        /// </summary>
        public override IEnumerable<Action> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (var entity in Authorized(context, AccessType.List, Cache.List(Galdezo.Server.DAL.Actions.List(parentId, behavior, access))))
            {
                yield return entity;
            }
        }

        /// <summary>
        /// Runs the actions in Position order and returns the first non-null ActionResult, or null
        /// when every action is skipped or returns null.
        /// </summary>
        internal ActionResult Execute(PackageContext context, CacheBehavior behavior)
        {
            ActionResult result = null;
            // Copied into a List so it can be sorted in place.
            var actions = new List<Galdezo.Server.BLL.Action>(List(behavior, CacheAccess.Read));

            // Sort the actions by the position.
            actions.Sort((action1, action2) => action1.Position.CompareTo(action2.Position));

            // List.Sort is not stable, so actions that share a Position run in no guaranteed
            // order; positions 2, 1, 3 run as 1, 2, 3.
            foreach (var action in actions)
            {
                // Make sure that the action is enabled.
                if (!action.Enabled) { continue; }
                // A null filter collection lets the action run in every environment; otherwise it
                // runs only if Match accepts the context's environment.
                var collection = action.Filters;

                // Check to see if the action is filtered.
                if ((collection != null) && !collection.Match(context.Environment, behavior)) { continue; }

                // A null result lets the loop go on to the next action; a non-null one stops it
                // and is returned as is.
                if ((result = action.Execute(context, behavior)) != null) { break; }
            }

            return result;
        }

        #endregion
    }

    /// <summary>
    /// Collection of the action sets of one package snapshot; it mirrors Actions but picks sets by
    /// type and collection when executing.
    /// </summary>
    public class ActionSets : EntitySet<Guid, ActionSet>
    {
        #region Fields
        
        /// <summary>
        /// Shared by all ActionSets instances; converts DAL records into BLL ActionSet objects.
        /// </summary>
        private static readonly EntityCache<Guid, DAL.ActionSet, ActionSet> Cache = new EntityCache<Guid, DAL.ActionSet, ActionSet>(14400, 256);
        private readonly Guid parentId;

        #endregion

        #region Classes

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
        
        #endregion

        #region Static methods

        internal static ActionSets Instance(Guid id)
        {
            return Singleton<Guid, ActionSets>.Instance(id, key => new ActionSets(key));
        }

        #endregion

        #region Constructor

        private ActionSets(Guid pID)
        {
            parentId = pID;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Resolves the owning PackageSnapshot through the Elevated current context, or with a null
        /// context when none is current.
        /// </summary>
        protected override IEntity Parent => Entities.Get<PackageSnapshot>(EnvironmentContext.Current?.Elevated, parentId, CacheBehavior.Default, CacheAccess.Read);

        #endregion

        #region Methods

        /// <summary>
        /// Same rule as Actions.Add: only parentless sets are accepted, and they are then stamped
        /// with this snapshot's id and committed.
        /// </summary>
        public override void Add(EnvironmentContext context, ActionSet entity)
        {
            var parent = entity.ParentId;

            if (!parent.Equals(Guid.Empty))
            {
                throw new ArgumentException(Properties.Resources.ErrorCannotCreateHierarchy, Properties.Resources.EntityParent);
            }
            else
            {
                // Override the parent with the correct one.
                entity.ParentId = parentId;
            }

            // Add the child.
            entity.Commit(context);
        }

        /// <summary>
        /// Lookup by id only, not scoped to a parent; null when not found,
        /// RestAccessDeniedException when read is not authorized.
        /// </summary>
        internal static ActionSet GetById(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var actionset = Cache.Get(Galdezo.Server.DAL.ActionSets.Get(id, behavior, access));

            // Make sure the entity was found.
            if (actionset == null) { return null; }

            // Walk the parents and make sure the principal is authorized.
            if (!actionset.Authorized(context, AccessType.Read))
            {
                throw new RestAccessDeniedException();
            }

            return actionset;
        }

        /// <summary>
        /// Sets owned by another snapshot return null, so they look absent rather than forbidden.
        /// </summary>
        public override Galdezo.Server.BLL.ActionSet Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var actionset = Cache.Get(Galdezo.Server.DAL.ActionSets.Get(id, behavior, access));

            // Make sure the entity was found, and make sure the entity belongs to the right parent.
            if (actionset == null || !actionset.ParentId.Equals(parentId)) { return null; }

            // Walk the parents and make sure the principal is authorized.
            if (!actionset.Authorized(context, AccessType.Read))
            {
                throw new RestAccessDeniedException();
            }

            return actionset;
        }

        public override IEnumerable<ActionSet> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (var entity in Authorized(context, AccessType.List, Cache.List(Galdezo.Server.DAL.ActionSets.List(parentId, behavior, access))))
            {
                yield return entity;
            }
        }

        /// <summary>
        /// Tries the matching sets in Position order until one returns a non-null result. A set
        /// matches when its Type equals type and its Collection equals collection ignoring case;
        /// for example "Main" matches a stored "MAIN".
        /// </summary>
        internal ActionResult Execute(PackageContext context, ActionSetType type, String collection, CacheBehavior behavior)
        {
            ActionResult result = null;
            var actionsets = new List<Galdezo.Server.BLL.ActionSet>(List(behavior, CacheAccess.Read));

            // Sort the actionsets by the position.
            actionsets.Sort((actionset1, actionset2) => actionset1.Position.CompareTo(actionset2.Position));

            // String.Equals treats two nulls as equal, so a null collection matches sets that have
            // none. Because Collection stores empty strings as null, passing "" matches none of
            // them.
            foreach (var actionset in actionsets)
            {
                // Check if this actionset is of the type we're trying to run
                if (actionset.Type != type || !String.Equals(collection, actionset.Collection, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // As in Actions.Execute, a null result from one set lets the next matching set
                // run.
                if ((result = actionset.Execute(context, behavior)) != null) { break; }
            }

            return result;
        }

        #endregion
    }

    /// <summary>
    /// Wraps a DAL action set record: the properties read and write the record, and commit, delete
    /// and move each check authorization first.
    /// </summary>
    public class ActionSet : Entity<Guid, DAL.ActionSet>, IEntity, IEntityName
    {
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
        
        #region Properties

        [RestProperty]
        public String Name
        {
            get { return data.Name; }
            set { data.Name = value; }
        }

        [RestProperty]
        public String Collection
        {
            get { return data.Collection; }
            // Empty strings are stored as null, so "no collection" has one representation, which
            // ActionSets.Execute compares against.
            set { data.Collection = (!String.IsNullOrEmpty(value) ? value : null); }
        }

        /// <summary>
        /// Allowed only on read and create, so a set's type cannot be changed through REST once it
        /// exists; the enum is stored as a Byte.
        /// </summary>
        [RestProperty(Required = true, Access = RestPropertyAccessFlags.Read | RestPropertyAccessFlags.Create)]
        public ActionSetType Type
        {
            get { return (ActionSetType)data.Type; }
            set { data.Type = (Byte)value; }
        }

        [RestProperty]
        public Boolean Enabled
        {
            get { return data.Enabled; }
            set { data.Enabled = value; }
        }

        [RestProperty]
        public Int32 Position
        {
            // Read-only here; the position changes only through Move.
            get { return data.Position; }
        }

        [RestProperty]
        public ActionSetProcess Process
        {
            get { return (ActionSetProcess)data.Process; }
            set { data.Process = (Byte)value; }
        }

        [RestProperty]
        public ActionSetFrequency Frequency
        {
            get { return (ActionSetFrequency)data.Frequency; }
            set
            {
                // Only existing records are checked here, against the Type already stored; new
                // records are checked in InternalCommit.
                if (this.data.ObjectState != DataObjectState.New)
                {
                    // Push backup, pull restore and push inventory sets accept only
                    // ActionSetFrequency.None; any other value throws.
                    if ((Type == ActionSetType.PushBackup) || (Type == ActionSetType.PullRestore) ||
                        (Type == ActionSetType.PushInventory))
                    {
                        if (value != ActionSetFrequency.None)
                        {
                            throw new ArgumentException(String.Format(Properties.Resources.ErrorActionSetInvalidFrequency, Type), Properties.Resources.TermType);
                        }
                    }

                    // Pull sets accept only OncePerDevice.
                    if (Type == ActionSetType.Pull)
                    {
                        if (value != ActionSetFrequency.OncePerDevice)
                        {
                            throw new ArgumentException(String.Format(Properties.Resources.ErrorActionSetInvalidFrequency, Type), Properties.Resources.TermType);
                        }
                    }
                }

                data.Frequency = (Byte)value;
            }
        }

        [RestProperty]
        public FilterCollectionEntity Filters
        {
            // Fetches the filter collection keyed by this set's ID on every read.
            get { return FilterCollections.Get(ID, CacheBehavior.Default, CacheAccess.Default); }
            set
            {
                // The assigned collection must not already have a parent; it is then attached to
                // this set and committed at once.
                var container = value.ParentID;

                if (!container.Equals(Guid.Empty))
                {
                    throw new ArgumentException(Properties.Resources.ErrorCannotCreateHierarchy, Properties.Resources.TermCollection);
                }

                value.ParentID = this.ID;
                value.Commit();
            }
        }

        public override IEntity Parent => Entities.Get<PackageSnapshot>(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Read);

        internal Guid ParentId
        {
            get { return data.Parent; }
            set { data.Parent = value; }
        }
        
        [RestProperty]
        public Galdezo.Server.BLL.Actions Actions => Galdezo.Server.BLL.Actions.Instance(ID);

        [RestProperty]
        public Galdezo.Server.BLL.EntityAttributes Attributes => Galdezo.Server.BLL.EntityAttributes.Instance(ID);

        #endregion

        #region Constructors

        public ActionSet() : base(new DAL.ActionSet()) { }

        internal ActionSet(DAL.ActionSet data) : base(data) { }

        #endregion

        #region Methods

        protected internal override void Set(EnvironmentContext context, String segment, IRestEntity entity)
        {
            // The segment name is compared ignoring case. A FilterCollectionEntity is only given
            // this set's ID as its parent and is returned without a commit; any other entity or
            // segment goes to base.Set.
            if (String.Equals(segment, nameof(Filters), StringComparison.OrdinalIgnoreCase))
            {
                switch (entity)
                {
                case FilterCollectionEntity cc:
                    cc.ParentID = this.ID;
                    return;
                }
            }

            base.Set(context, segment, entity);
        }
        
        /// <summary>
        /// Checks Delete authorization, then removes the record through the DAL.
        /// </summary>
        protected override void InternalDelete(EnvironmentContext context)
        {
            // Make sure the principal has access.
            if (!Authorized(context, AccessType.Delete))
            {
                throw new RestAccessDeniedException();
            }

            try
            {
                // Delete the entity.
                Galdezo.Server.DAL.ActionSets.Remove(ID);
            }
            catch (DalException e)
            {
                // Convert the exception.
                if (e is DalReferencedException)
                {
                    // A record that is still referenced becomes a REST referenced-resource error;
                    // other DAL errors are rethrown by the bare throw with their original stack
                    // trace.
                    throw new RestResourceReferencedException(Properties.Resources.ErrorActionSetReferenced);
                }

                // Pass it along.
                throw;
            }
        }

        /// <summary>
        /// Requires Create access for new records and Write access for the rest, then adds or
        /// modifies the record through the DAL.
        /// </summary>
        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // Make sure the principal has access.
            if (!Authorized(context, (state == DataObjectState.New) ? AccessType.Create : AccessType.Write))
            {
                throw new RestAccessDeniedException();
            }

            if (state == DataObjectState.New)
            {
                // New records are checked here because the Frequency setter skips them; for
                // example a new Pull set with Frequency None throws, while OncePerDevice is added.
                if ((data.Type == (Byte)ActionSetType.PushBackup) || (data.Type == (Byte)ActionSetType.PullRestore))
                {
                    if (data.Frequency != (Byte)ActionSetFrequency.None)
                    {
                        throw new ArgumentException(String.Format(Properties.Resources.ErrorActionSetInvalidFrequency, Type), Properties.Resources.TermType);
                    }
                }

                if ((data.Type == (Byte)ActionSetType.Pull) && (data.Frequency != (Byte)ActionSetFrequency.OncePerDevice))
                {
                    throw new ArgumentException(String.Format(Properties.Resources.ErrorActionSetInvalidFrequency, Type), Properties.Resources.TermType);
                }

                // Add the entity.
                Galdezo.Server.DAL.ActionSets.Add(data);
            }
            else
            {
                // Update the entity.
                Galdezo.Server.DAL.ActionSets.Modify(data);
            }
        }

        /// <summary>
        /// After a Move authorization check, the DAL moves the record to position, and the record
        /// is then committed with the same context.
        /// </summary>
        public void Move(EnvironmentContext context, int position)
        {
            if (!Authorized(context, AccessType.Move))
            {
                throw new RestAccessDeniedException();
            }

            // Move the entity based on the current context.
            Galdezo.Server.DAL.ActionSets.Move(data, position);

            Commit(context);
        }

        /// <summary>
        /// Uses EnvironmentContext.Current as the caller's context.
        /// </summary>
        public void Move(int position)
        {
            Move(EnvironmentContext.Current, position);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public void Move(RestRequestContext request, int position)
        {
            // The as cast gives null when the session is not an EnvironmentContext, and that null
            // is passed on to the authorization check.
            Move(request.Session as EnvironmentContext, position);
        }

        /// <summary>
        /// Hands the copy to the DAL, passing this set's ID first and the template's ID second.
        /// </summary>
        internal void CopyTemplate(ActionSet template)
        {
            // Copy this template to the set.
            Galdezo.Server.DAL.ActionSets.CopyTo(ID, template.ID);
        }

        internal ActionResult Execute(PackageContext context, CacheBehavior behavior)
        {
            // Delegates to the Actions collection for this set's ID.
            return Actions.Execute(context, behavior);
        }

        #endregion
    }
}
