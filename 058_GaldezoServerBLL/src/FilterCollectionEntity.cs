/*
 * Entity-type filter collection whose authorization is resolved through its parent entity, and
 * whose commit uses the DAL's Set for new records without translating DAL exceptions.
 */
using System;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	public class FilterCollectionEntity : FilterCollectionBase, IEntity
	{
		#region Properties
		/// <summary>
		/// Overrides the base authorization kind with AuthorizationType.Parent.
		/// </summary>
		protected internal override AuthorizationType Authorization { get { return AuthorizationType.Parent; } }
		#endregion

		public FilterCollectionEntity() : base(new Galdezo.Server.DAL.FilterCollection { Type = (byte) FilterCollectionType.Entity }) {}
		internal FilterCollectionEntity(Galdezo.Server.DAL.FilterCollection c) : base(c) {}

		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
		{
			if (!this.Authorized(context, state == DataObjectState.New ? AccessType.Create : AccessType.Update))
				throw new RestAccessDeniedException();
			// New records go through Set instead of Add, and DAL exceptions propagate
			// untranslated, so a duplicate does not become RestDuplicateResourceException here.
			if(state == DataObjectState.New)
				Galdezo.Server.DAL.FilterCollections.Set(this.data);
			else
				Galdezo.Server.DAL.FilterCollections.Modify(this.data);
		}
	}
}
