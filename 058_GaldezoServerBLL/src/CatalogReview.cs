using System;

using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Represents a review posted about a item in the catalog.
	/// </summary>
	public class CatalogReview : Entity<Guid>
	{
		/// <summary>
		/// The underlying review message.
		/// </summary>
		protected readonly MessageReview message;

		/// <summary>
		/// Gets the authorization type for the entity.
		/// </summary>
		protected internal override AuthorizationType Authorization
		{
			get { return AuthorizationType.Self; }
		}

		/// <summary>
		/// The ID of the review.
		/// </summary>
		[RestProperty]
		public override Guid ID
		{
			get { return message.ID; }
		}

		/// <summary>
		/// The subject of the message.
		/// </summary>
		[RestProperty(Searchable = true)]
		public String Subject
		{
			get { return message.Subject; }
			set { message.Subject = value; }
		}

		/// <summary>
		/// The content of message.
		/// </summary>
		[RestProperty(Searchable = true)]
		public String Content
		{
			get { return message.Content; }
			set { message.Content = value; }
		}

		/// <summary>
		/// Gets the timestampthe review was created at.
		/// </summary>
		[RestProperty]
		public DateTime CreatedAt
		{
			get { return message.CreatedAt; }
		}

		/// <summary>
		/// Gets the identity which created the review
		/// </summary>
		[RestProperty]
		public IdentityRef CreatedBy
		{
			get { return createdBy; }
			private set { createdBy = value; }
		}
		private IdentityRef createdBy;

		/// <summary>
		/// Gets the timestamp the review was modified at.
		/// </summary>
		[RestProperty]
		public DateTime? ModifiedAt
		{
			get { return message.ModifiedAt; }
		}

		/// <summary>
		/// Gets the ID of the identity which modified the review.
		/// </summary>
		[RestProperty]
		public IdentityRef ModifiedBy
		{
			get { return modifiedBy; }
			private set {  modifiedBy = value;  }
		}
		private IdentityRef modifiedBy;

		/// <summary>
		/// Gets the entity that contains this entity.
		/// </summary>
		public override IEntity Parent
		{
			get { return parent;  }
		}
		private CatalogItem parent;

		/// <summary>
		/// Gets or sets the parent catalog item.
		/// </summary>
		internal CatalogItem Item
		{
			get { return parent; }

			set
			{
				Guid id;

				if (Guid.TryParse(value.ID, out id))
				{
					parent = value;
					message.ParentId = id;
				}
			}

		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		public CatalogReview()
		{
			this.parent = null;
			this.message = new MessageReview();
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		internal CatalogReview(CatalogItem parent, MessageReview review)
		{
			this.parent = parent;
			this.message = review;
			this.CreatedBy = review.CreatedByRef;
			this.ModifiedBy = review.ModifiedByRef;
		}

        protected internal override Boolean IsAuthorized(EnvironmentContext environment, String action)
        {
            if (action.Equals(Galdezo.ProfileAction.Execute)) return false;

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Applies changes to the entity.
        /// </summary>
        protected override void InternalCommit(EnvironmentContext context)
		{
			switch (message.ObjectState)
			{
				case Galdezo.DAL.DataObjectState.Writable:
					throw new RestAccessDeniedException();

				default:

					if (Authorized(context, Galdezo.ProfileAction.Write) == false)
						throw new RestAccessDeniedException();

					//Save the review.
					message.Commit(context.Elevated);

					break;
			}

			this.CreatedBy = message.CreatedByRef;
		}

		/// <summary>
		/// Applies deletion to the entity.
		/// </summary>
		protected override void InternalDelete(EnvironmentContext context)
		{
			if (Authorized(context, Galdezo.ProfileAction.Delete) == false)
				throw new RestAccessDeniedException();

			message.Delete(context.Elevated);
		}
    }
}
