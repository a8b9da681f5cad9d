/*
 * Exposes a stored tag record to the REST layer as a business entity. Most properties read and
 * write fields of the wrapped data object directly, and the icon and color setters validate their
 * input first. Deletes and commits check authorization, refuse built-in tags, and pass the work to
 * the data layer. Data-layer reference and duplicate errors are turned into REST errors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class Tag : Entity<Guid, DAL.Tag>, IEntity, IEntityName
	{
		// The actions checked on a tag.
		private const string ACTION_CREATE = "create";
		private const string ACTION_MODIFY = "modify";
		private const string ACTION_DELETE = "delete";

		[RestProperty(Required = true)]
		public TagType Type
		{
			// The stored byte is cast straight to the enum, so the setter and getter round-trip
			// through the byte value.
			get { return (TagType)data.Type; }
			set { data.Type = (byte)value; }
		}		
		[RestProperty]
		public bool Builtin { get { return data.Builtin; } }
		[RestProperty]
		public bool Managed { get { return data.Managed; } }
		[RestProperty]
		public Content Icon
		{
			// The icon is looked up again on every read with a fresh cache behavior; a missing
			// icon id yields null.
			get { return data.Icon != null ? Contents.GetById(EnvironmentContext.Current, (Guid)data.Icon!, CacheBehavior.Fresh, CacheAccess.Read) : null; }
			set
			{
				// Only content flagged as an image is accepted; assigning null clears the stored
				// icon id.
				if ((value != null) && !value!.Image) throw new RestBadRequestException("ERROR_TAG_ICON_NOT_IMAGE");
				data.Icon = value?.ID;
			}
		}
		[RestProperty(Required = true, Nullable = false, Searchable = true)]
		public string Name
		{
			get { return data.Name; }
			set { data.Name = value; }
		}	
		[RestProperty]
		public string Color
		{
			get { return data.Color; }
			set
			{
				// Null is allowed, otherwise exactly six characters are required: "FF8800" passes,
				// "#FF8800" (seven) throws.
				if ((value != null) && (value.Length != 6)) throw new ArgumentOutOfRangeException("ERROR_TAG_COLOR_INVALID");
				data.Color = value;
			}
		}	
		[RestProperty(Searchable = true)]
		public string Description
		{
			get { return data.Description; }
			set { data.Description = value; }
		}
		
		/// <summary>
		/// The parent is resolved with the elevated form of the current context, or null when there
		/// is no current context.
		/// </summary>
		public override IEntity Parent => BLL.Entities.Get(EnvironmentContext.Current?.Elevated, data.Parent);		
		internal Guid eParent
		{
			get { return data.Parent; }
			set { data.Parent = value; }
		}
		
		[RestProperty]
		public TagEntities Entities => TagEntities.Instance(ID, Managed);
		
		/// <summary>
		/// Tags created through the public constructor always start as non-built-in.
		/// </summary>
		public Tag() : base(new DAL.Tag() { Builtin = false })
		{
		}
		
		internal Tag(DAL.Tag data) : base(data)
		{
		}

		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Built-in tags refuse deletion here, whatever the base rules would allow.
			if (Builtin && action.Equals(ACTION_DELETE)) return false;
			return base.IsAuthorized(environment, action);
		}
		
		protected override void InternalDelete(EnvironmentContext context)
		{
			if (!Authorized(context, ACTION_DELETE)) throw new RestAccessDeniedException();
			if (Builtin) throw new InvalidOperationException();
			try
			{
				DAL.Tags.Remove(data.ID);
			}
			catch (DalException e)
			{
				// A reference conflict is reported with the tag's name; any other data-layer error
				// is rethrown unchanged.
				if (e is DalReferencedException) throw new RestResourceReferencedException(Name);
				throw;
			}
		}	

		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
		{
			// New objects are checked against the create action and all other states against
			// modify.
			if (!Authorized(context, (state == DataObjectState.New) ? ACTION_CREATE : ACTION_MODIFY)) throw new RestAccessDeniedException();
			if (Builtin) throw new InvalidOperationException();
			try
			{
				if (state == DataObjectState.New)
					DAL.Tags.Add(data);
				else
					DAL.Tags.Modify(data);
			}
			catch (DalException e)
			{
				// A duplicate is reported as a duplicate tag name; other data-layer errors
				// propagate as they are.
				if (e is DalDuplicateException) throw new RestDuplicateResourceException("ERROR_TAG_NAME_DUPLICATE");
				throw;
			}
		}
	}
}
