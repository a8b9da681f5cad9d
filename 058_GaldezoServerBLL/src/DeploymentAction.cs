/*
 * Exposes one action from a deployment's install action set as a REST entity, with almost every
 * stored value kept on the wrapped DAL Action. The action set type and the package are not stored
 * as fields of the action. They are derived on first use from the action's Type string and its
 * "package" link attribute, read under an elevated scope and cached. Assigning ActionSet records
 * the change, so that InternalCommit rewrites the action Type only for new actions or after such
 * an assignment. A new instance must first be linked by DeploymentActions.Add, which sets the
 * deployment and the parent ID, before it is committed.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// The entity's ID is the wrapped action's ID, so an unsaved wrapper reports whatever ID the
	/// new Action carries.
	/// </summary>
	public class DeploymentAction : Entity<Guid>
	{
		private Deployment deployment;
		private Guid packageID;
		private Package package;
		private ActionSetType actionSetType;
		private Action action;
		/// <summary>
		/// Once true, the derived fields are never read again from the action, even if its Type or
		/// attributes change later.
		/// </summary>
		private bool initialized;
		/// <summary>
		/// Only ActionSet writes into this set; InternalCommit checks it to decide whether the
		/// action Type has to be rewritten.
		/// </summary>
		private readonly HashSet<string> changedProperties = new HashSet<string>();
		public override Guid ID
		{
			get { return this.action.ID; }
		}

		[RestProperty(Access = RestPropertyAccessFlags.Default)]
		public DeploymentActionType Type
		{
			// The getter always returns Package, and the setter ignores any value it is given.
			get { return DeploymentActionType.Package; }
			set
			{
			}
		}

		[RestProperty]
		public EntityRef EntityRef
		{
			get
			{
				this.InitializeDerivedProperties();
				// Reading the reference first runs InitializeDerivedProperties, so packageID is
				// filled from the link attribute unless initialization already ran.
				return EntityRef.Get(EnvironmentContext.System, EntityType.Package, this.packageID);
			}
		}

		[RestProperty(Required = true, Nullable = false, Access = RestPropertyAccessFlags.Default)]
		public Package Package
		{
			get
			{
				this.InitializeDerivedProperties();
				return this.package;
			}
			set
			{
				// This does not set initialized, so a first later read of Package, ActionSet or
				// EntityRef overwrites both fields with the values derived from the action.
				this.package = value;
				this.packageID = value != null? value.ID : Guid.Empty;
			}
		}

		[RestProperty]
		public bool Enabled
		{
			get { return this.action.Enabled; }
			set { this.action.Enabled = value; }
		}

		[RestProperty]
		public bool IgnoreErrors
		{
			get { return this.action.IgnoreErrors; }
			set { this.action.IgnoreErrors = value; }
		}

		[RestProperty]
		public Int32 Position
		{
			// There is no setter here; the position changes only through Move.
			get { return this.action.Position; }
		}

		[RestProperty(Required = true)]
		public ActionSetType ActionSet
		{
			get
			{
				this.InitializeDerivedProperties();
				return this.actionSetType;
			}
			set
			{
				this.changedProperties.Add(nameof(ActionSet));
				this.actionSetType = value;
			}
		}

		[RestProperty]
		public FilterCollectionEntity Filters
		{
			get { return this.action.Filters; }
			set
			{
				// Only a collection with no parent yet (Guid.Empty) is accepted here; a collection
				// that already has a parent is rejected.
				Guid objectID = value.ParentID;
				if (!objectID.Equals(Guid.Empty))
					throw new ArgumentException("To edit the filters of a ActionSetAction use the ActionSetAction directly through the Deployment.", nameof(Filters));
				// Whether "create" or "update" is checked depends on whether the wrapped action is
				// still new.
				if (!this.Authorized(EnvironmentContext.Current, this.action.ObjectState == DataObjectState.New ? "create" : "update"))
					throw new RestAccessDeniedException();
				// The collection is bound to this action and committed at once, apart from
				// InternalCommit.
				value.ParentID = this.ID;
				value.Commit();
			}
		}

		public override IEntity Parent
		{
			get { return this.deployment; }
		}

		internal Deployment InternalDeployment
		{
			get { return this.deployment; }
			set { this.deployment = value; }
		}

		internal Guid InternalDeploymentID
		{
			// DeploymentActions.Add passes the install action set's ID here, which becomes the
			// action's parent.
			set { this.action.ParentID = value; }
		}

		protected internal override AuthorizationType Authorization
		{
			get { return AuthorizationType.Parent; }
		}

		public DeploymentAction()
		{
			// The deployment stays null until DeploymentActions.Add links it, and Add rejects any
			// entity that is already linked.
			this.action = new Action();
		}

		internal DeploymentAction(Deployment deployment, Action action)
		{
			this.deployment = deployment;
			this.action = action;
		}

		protected internal override void Set(EnvironmentContext context, String segment, IRestEntity entity)
		{
			// For the "Filters" segment, a FilterCollectionEntity is only bound to this action;
			// any other entity type throws, and every other segment goes to the base class.
			if (String.Equals(segment, "Filters", StringComparison.OrdinalIgnoreCase))
				if (entity is FilterCollectionEntity)
					(entity as FilterCollectionEntity).ParentID = this.action.ID;
				else
					throw new NotSupportedException();
			else
				base.Set(context, segment, entity);
		}

		private void InitializeDerivedProperties()
		{
			if (this.initialized)
				return;

			using (new EnvironmentScope(EnvironmentContext.Current.Elevated))
			{
				// Type strings are matched without regard to case, so "Install" maps to
				// ActionSetType.Install; an unknown string leaves actionSetType at its default
				// value.
				if (this.action.Type.Equals("package", StringComparison.OrdinalIgnoreCase))
					this.actionSetType = ActionSetType.Distribute;
				else if (this.action.Type.Equals("install", StringComparison.OrdinalIgnoreCase))
					this.actionSetType = ActionSetType.Install;
				else if (this.action.Type.Equals("launch", StringComparison.OrdinalIgnoreCase))
					this.actionSetType = ActionSetType.Launch;
				else if (this.action.Type.Equals("uninstall", StringComparison.OrdinalIgnoreCase))
					this.actionSetType = ActionSetType.Uninstall;
				EntityAttribute attribute = this.action.Attributes.Get("package", CacheBehavior.Default, CacheAccess.Read);
				// If the attribute is missing, packageID becomes Guid.Empty and package becomes
				// null.
				this.packageID = attribute?.LinkID ?? Guid.Empty;
				this.package = attribute?.Link as Package;
				this.initialized = true;
			}
		}

		protected override void InternalCommit(EnvironmentContext context)
		{
			if (!this.Authorized(context, this.action.ObjectState == DataObjectState.New ? "create" : "update"))
				throw new RestAccessDeniedException();

			// The value is captured once before action.Commit, so the setup before the commit and
			// the link step after it use the same answer.
			Boolean created = this.action.ObjectState == DataObjectState.New;
			using (new EnvironmentScope(EnvironmentContext.Current.Elevated))
			{
				if (created)
				{
					// A new action needs package to be non-null here, or this line throws. Its
					// name and its "package:name" setting are both set to the package ID as a
					// string.
					this.action.Name = this.package.ID.ToString();
					this.action.Settings = new Dictionary<String, Object>
					{
						{ "package:name", this.package.ID.ToString() }
					};
				}
				// For example, assigning ActionSet = Launch on an existing action sets its Type to
				// ActionTypes.Launch, while an ActionSet value outside these four cases leaves
				// Type unchanged.
				if (created || this.changedProperties.Contains(nameof(ActionSet)))
					switch (this.actionSetType)
					{
						case ActionSetType.Distribute: this.action.Type = ActionTypes.Package; break;
						case ActionSetType.Install: this.action.Type = ActionTypes.Install; break;
						case ActionSetType.Launch: this.action.Type = ActionTypes.Launch; break;
						case ActionSetType.Uninstall: this.action.Type = ActionTypes.Uninstall; break;
					}
				this.action.Commit();

				if (created)
					this.action.Attributes.Add(new EntityAttribute { ID = "package", Link = this.package });
			}
		}

		[RestOperation(Type = RestOperationKind.Action)]
		public void Move(RestRequestContext request, Int32 position)
		{
			EnvironmentContext context = request.Session as EnvironmentContext;
			if (!this.Authorized(context, "move"))
				throw new RestAccessDeniedException();
			// The permission check uses the caller's context, and the move itself then runs
			// elevated.
			using (new EnvironmentScope(context.Elevated))
				this.action.Move(position);
		}

		protected override void InternalDelete(EnvironmentContext context)
		{
			if (!this.Authorized(context, "delete"))
				throw new RestAccessDeniedException();
			try
			{
				this.action.Delete(context.Elevated);
			}
			catch (DalException ex)
			{
				// A referenced-row failure becomes a REST error that names the action; other DAL
				// errors are rethrown unchanged.
				if (ex is DalReferencedException)
					throw new RestResourceReferencedException(this.action.Name);
				throw;
			}
		}
	}
}
