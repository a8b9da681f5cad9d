/*
 * Shared entity over a DAL filter collection, exposing its operator, sets and parent. Commit and
 * delete check authorization first, then call the DAL and translate selected DAL exceptions into
 * REST exceptions. Match evaluates the collection's sets against a context using the stored
 * operator.
 */
using System;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	public class FilterCollectionBase : Entity<Guid, Galdezo.Server.DAL.FilterCollection>, IEntity
	{
		#region Properties
		[RestProperty]
		public FilterSetOperator Operator { get { return (FilterSetOperator) this.data.Operator; } set { this.data.Operator = (byte) value; } }
		protected string Name { get { return this.data.Name; } set { this.data.Name = value; } }
		protected string Description { get { return this.data.Description; } set { this.data.Description = value; } }
		[RestProperty]
		public FilterSets Sets { get { return FilterSets.Instance(this.data.ID); } }
		public override IEntity Parent { get { return Entities.Get(EnvironmentContext.Current?.Elevated, this.data.Parent); } }
		internal Guid ParentID { get { return this.data.Parent; } set { this.data.Parent = value; } }
		#endregion

		internal FilterCollectionBase(Galdezo.Server.DAL.FilterCollection c) : base(c) { }

		protected override void InternalDelete(EnvironmentContext context)
		{
			if (!this.Authorized(context, AccessType.Delete))
				throw new RestAccessDeniedException();
			try
			{ Galdezo.Server.DAL.FilterCollections.Remove(this.data.ID); }
			catch(DalException ex)
			{
				// A referenced-row failure becomes a REST error naming this collection, and other
				// DAL errors are rethrown unchanged.
				if(ex is DalReferencedException)
					throw new RestResourceReferencedException(Name);
				throw;
			}
		}

		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
		{
			// New records need Create rights, and every other state needs Update.
			if(!this.Authorized(context, state == DataObjectState.New ? AccessType.Create : AccessType.Update))
				throw new RestAccessDeniedException();
			try
			{
				if(state == DataObjectState.New)
					Galdezo.Server.DAL.FilterCollections.Add(this.data);
				else
					Galdezo.Server.DAL.FilterCollections.Modify(this.data);
			}
			catch (DalException ex)
			{
				// The duplicate error names the resource with the literal "Policy" rather than
				// this collection's name.
				if (ex is DalDuplicateException)
					throw new RestDuplicateResourceException("Policy");
				throw;
			}
		}

		/// <summary>
		/// Passes the stored operator to Sets.Evaluate, which combines the results of the
		/// individual sets.
		/// </summary>
		public bool Match(EnvironmentContext context, CacheBehavior behavior)
		{ return this.Sets.Evaluate(context, behavior, (FilterSetOperator) this.data.Operator); }
	}
}
