using System;
using System.Collections.Generic;

using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Represents a collection of reviews.
	/// </summary>
    public class CatalogReviews : EntitySet<Guid, CatalogReview>, IRestReadOnlyEntityCollection
	{
		/// <summary>
		/// Gets the catalogue item reviews are collected for.
		/// </summary>
		private readonly CatalogItem parent;

		/// <summary>
		/// Gets the parent package.
		/// </summary>
		internal Package ParentPackage
		{
			get { return parentPackage;  }
		}
		private readonly Package parentPackage;

		/// <summary>
		/// Gets the entity that contains this entity collection.
		/// </summary>
		protected override IEntity Parent
		{
			get { return parent; }
		}


        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Self; }
        }

		/// <summary>
		/// Class constructor.
		/// </summary>
		internal CatalogReviews(CatalogItem parent)
		{
			this.parent = parent;
		}

		protected internal override Boolean IsAuthorized(EnvironmentContext environment, String action)
        {
            if (action.Equals(Galdezo.ProfileAction.List))
                if (this.parent.State != CatalogItemState.Active)
                    return false;

            return base.IsAuthorized(environment, action);
        }

		/// <summary>
		/// Adds a new review.
		/// </summary>
		/// <param name="context">The context to act within.</param>
		public override void Add(EnvironmentContext context, CatalogReview entity)
		{
			if (parent is CatalogItemPackage package)
			{
				switch (entity.Item)
				{
					case null:
						entity.Item = parent;
						break;

					default:
						throw new ArgumentException("Item is already associated", nameof(entity));
				}

				entity.Commit(context);
				return;
			}

			throw new RestAccessDeniedException();
		}

		/// <summary>
		/// Gets a specific review by its ID.
		/// </summary>
		public override CatalogReview Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			if (parent is CatalogItemPackage p)
			{
				var message = p.Data.Reviews.Get(context.Elevated, id, behavior, access);

				if (message == null) return null;

				var review = new CatalogReview(parent, message);

				if(String.IsNullOrWhiteSpace(review.Content)) return null;

				if (review.Authorized(context, Galdezo.ProfileAction.Read) == false)
					throw new RestAccessDeniedException();

				return review;
			}

			return null;
		}

		/// <summary>
		/// Enumerates all items within the collection.
		/// </summary>
		public override IEnumerable<CatalogReview> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			Galdezo.DAL.CacheScope.Process(ref behavior);

			if (parent is CatalogItemPackage p)
				foreach (var message in p.Data.Reviews.List(context.Elevated, behavior == CacheBehavior.Fresh ? CacheBehavior.Fresh : behavior, access))
				{
					var review = new CatalogReview(parent, message);

					if (String.IsNullOrWhiteSpace(review.Content)) continue;

					if (review.Authorized(context, Galdezo.ProfileAction.List))
						yield return review;
				}
		}
    }
}
