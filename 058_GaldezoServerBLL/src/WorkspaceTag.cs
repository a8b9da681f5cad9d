using System;
using Galdezo.Rest;
using Galdezo.Cache;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Represents a tag within a workspace.
	/// </summary>
	public class WorkspaceTag : Entity<Guid>
	{
		private readonly Entity parent;

		/// <summary>
		/// Gets the authorization type for the entity.
		/// </summary>
		protected internal override AuthorizationType Authorization
		{
			get { return AuthorizationType.Self; }
		}


		/// <summary>
		/// The ID of the tag.
		/// </summary>
		[RestProperty]
        public override Guid ID
        {
			get { return tag.ID; }
        }

		/// <summary>
		/// Gets the icon of the tag.
		/// </summary>
		[RestProperty]
		public Content Icon
		{
			get { return tag.Icon; }
		}

		/// <summary>
		/// Gets the color of the tag.
		/// </summary>
		[RestProperty]
		public String Color
		{
			get { return tag.Color; }
		}

		/// <summary>
		/// The name of the tag.
		/// </summary>
		[RestProperty(Searchable = true)]
        public String Name
        {
			get { return tag.Name; }
        }

		/// <summary>
		/// A description of the tag.
		/// </summary>
		[RestProperty(Searchable = true)]
        public String Description
        {
			get { return tag.Description;}
        }

		/// <summary>
		/// Gets the entity that contains this entity.
		/// </summary>
		public override IEntity Parent
		{
			get { return parent;  }
		}


		protected readonly Tag tag;

		/// <summary>
		/// Class constructor.
		/// </summary>
		internal WorkspaceTag(Entity parent, Tag tag)
		{
			this.parent = parent;
			this.tag = tag;
		}

		protected internal override Boolean IsAuthorized(EnvironmentContext environment, String action)
		{
			if (action.Equals(Galdezo.ProfileAction.List) == false) return false;

			return base.IsAuthorized(environment, action);
		}
	}
}
