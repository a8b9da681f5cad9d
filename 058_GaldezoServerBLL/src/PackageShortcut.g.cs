using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Cache;
using Galdezo.Common;

namespace Galdezo.Server.BLL
{
	#region Entities
	using Galdezo.Server.DAL;

	#pragma warning disable 1591
	#pragma warning disable 0612
	public class PackageShortcut : EntityAttributeBase<string>
	{
		#region Fields
		private string name;
		private bool enabled = true;
		private string description;
		private string collection;
		private bool managed;
		private string xmlFile;
		#endregion
		#region Properties
		[RestProperty(Required=true, Access=RestPropertyAccessFlags.Default, Nullable=false)]
		public string ID
		{
			get { return this.id; }
			set { this.id = value; }
		}
		
		[RestProperty]
		public Content Icon
		{
			get { return this.attribute.Link as Content; }
			set { this.attribute.Link = value; }
		}
		
		[RestProperty(Required=true)]
		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}
		
		[RestProperty]
		public bool Enabled
		{
			get { return this.enabled; }
			set { this.enabled = value; }
		}
		
		[RestProperty(Nullable=true)]
		public string Description
		{
			get { return this.description; }
			set { this.description = value; }
		}
		
		[RestProperty]
		public string Collection
		{
			get { return this.collection; }
			private set { this.collection = value; }
		}

		[RestProperty]
		public bool Managed
		{
			get { return this.managed; }
			internal set { this.managed = value; }
		}

		internal string XmlFile
		{
			get { return this.xmlFile; }
			set { this.xmlFile = value; }
		}

		protected internal override AuthorizationType Authorization
		{
			get { return AuthorizationType.Parent; }
		}
		#endregion
		#region Relations
		public override IEntity Parent
		{
			get { return this.attribute.Parent; }
		}
		#endregion
		#region Properties
		internal Guid ParentID
		{
			get { return this.attribute.ParentID; }
			set { this.attribute.ParentID = value; }
		}
		
		internal DataObjectState State
		{
			get { return this.attribute.ObjectState; }
		}
		#endregion

		public PackageShortcut() : base(new EntityAttribute(new Galdezo.Server.DAL.EntityAttribute() { System = true }))
		{
		}

		internal PackageShortcut(EntityAttribute attribute) : base(attribute)
		{
			this.id = attribute.ID.Substring(IDPrefix.Length);
			this.Collection = (string.Equals(this.id, "<empty>", StringComparison.OrdinalIgnoreCase)) ? null : this.id;
			if (attribute.ObjectState != DataObjectState.New)
				this.Initialize();
		}
		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			switch (this.Collection)
			{
				case null:
				{
					if (action.Equals("Modify"))
						return false;
						
					break;
				};
			}

			if ((!(environment.Token is AccessTokenSystem)) && this.Managed)
			{
				if (action.Equals("Modify"))
					return false;

				if (action.Equals("Delete"))
					return false;
			}

			return base.IsAuthorized(environment, action);
		}
		protected void Initialize()
		{
			if (this.attribute.Settings != null)
			{
				if (this.attribute.Settings.TryGetValue("Name", out var ___value))
					this.Name = (___value?.ToString());

				if (this.attribute.Settings.TryGetValue("Enabled", out ___value))
					this.Enabled = ((bool)___value);
				else
					this.Enabled = true;

				if (this.attribute.Settings.TryGetValue("Description", out ___value))
					this.Description = (___value?.ToString());

				if (this.attribute.Settings.TryGetValue("XmlFile", out ___value))
					this.XmlFile = (___value?.ToString());

				if (this.attribute.Settings.TryGetValue("Managed", out ___value))
					this.Managed = ((bool)___value);
				else
					this.Managed = this.XmlFile != null;
			}
		}

		protected override void InternalCommit(EnvironmentContext context)
		{
			if (!this.Authorized(context, (this.attribute.ObjectState == DataObjectState.New) ? "Create" : "Modify"))
				throw new RestAccessDeniedException();

			switch (this.attribute.ObjectState)
			{
				case DataObjectState.New:
				{
					if (!referencesIDRegex.IsMatch(this.id))
						throw new RestBadRequestException("ID is invalid");

					this.Collection = (string.Equals(this.id, "<empty>", StringComparison.OrdinalIgnoreCase)) ? null : this.id;
					this.attribute.ID = IDPrefix + this.id;
					break;
				};
			}

			if (this.attribute.Settings == null)
				this.attribute.Settings = new Dictionary<string, object>();

			if (!string.IsNullOrWhiteSpace(this.Name))
				this.attribute.Settings["Name"] = this.Name;
			else
				this.attribute.Settings.Remove("Name");

			if (!this.Enabled)
				this.attribute.Settings["Enabled"] = this.Enabled;
			else
				this.attribute.Settings.Remove("Enabled");

			if (!string.IsNullOrWhiteSpace(this.Description))
				this.attribute.Settings["Description"] = this.Description;
			else
				this.attribute.Settings.Remove("Description");

			if (this.XmlFile != null)
				this.attribute.Settings["XmlFile"] = this.XmlFile;
			else
				this.attribute.Settings.Remove("XmlFile");

			this.attribute.Settings["Managed"] = this.Managed;
			this.attribute.System = true;
			
			this.attribute.Commit(context.Elevated);
		}

		protected override void InternalDelete(EnvironmentContext context)
		{
			if (!this.Authorized(context, "Delete"))
				throw new RestAccessDeniedException();

			this.attribute.Delete(context.Elevated);
		}

		internal static readonly Regex referencesIDRegex = new Regex(@"^[\w-]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		internal static readonly string IDPrefix = "SHORTCUT::";
	}

	#pragma warning restore 0612
	#pragma warning restore 1591
	#endregion
}
