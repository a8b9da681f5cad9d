/*
 * Models two kinds of named variables that are stored as entity attributes. A static variable
 * keeps a literal value in the attribute's "Value" setting. A dynamic variable keeps a linked
 * entity and a "Path" setting that names one of that entity's properties, and the value is read
 * when it is asked for. For both kinds, Initialize copies settings into properties, and Flush
 * writes them back before the base flush runs. The exception carries the workspace credential that
 * a dynamic variable found unconfigured.
 */
using System;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	[Serializable]
	public class GaldezoVariableCredentialNotConfiguredException : Exception
	{
		/// <summary>
		/// Lets whoever catches the exception find out which workspace credential still needs
		/// configuring.
		/// </summary>
		private readonly WorkspaceCredential _credential;

		public WorkspaceCredential Credential
		{
			get { return _credential; }
		}

		public GaldezoVariableCredentialNotConfiguredException(WorkspaceCredential credential)
		{
			_credential = credential;
		}
	}

	public class VariableDynamic : Variable
	{
		private string _path;

		[RestProperty(Required = true, Access = RestPropertyAccessFlags.Default, Nullable = false, Searchable = true)]
		public string ID
		{
			get { return name; }
			set
			{
				// The name can only be set while the attribute is still new, so renaming a stored
				// variable throws instead.
				if (attribute.ObjectState != DataObjectState.New)
				{
					throw new ArgumentException("Variable already configured", "value");
				}

				name = value;

				// The stored ID is the prefix followed by the name; with a name of "Db" it is
				// prefix + "Db", and the internal constructor's Substring(prefix.Length) gives
				// back "Db".
				attribute.ID = prefix + value;
			}
		}

		public override VariableType Type
		{
			get { return VariableType.Dynamic; }
		}

		[RestProperty(Required = true, Nullable = false)]
		public string Path
		{
			get { return _path; }
			set { _path = value; }
		}

		[RestProperty(Required = true, Nullable = false)]
		public Entity<Guid> Link
		{
			get { return attribute.Link; }
			set { attribute.Link = value; }
		}

		[RestProperty()]
		public EntityRef LinkRef
		{
			get { return attribute.Reference; }
		}

		internal Guid LinkID
		{
			// Falls back to Guid.Empty when the attribute has no link.
			get { return attribute.LinkID ?? Guid.Empty; }
		}

		public override string Value
		{
			get
			{
				// A dynamic variable has no stored value, and the setter discards whatever it is
				// given; its value comes only from GetValue(context).
				return null;
			}
			set
			{
			}
		}

		public VariableDynamic()
			: base(new EntityAttribute(new Galdezo.Server.DAL.EntityAttribute()) { System = true })
		{
		}

		internal VariableDynamic(EntityAttribute attribute)
			: base(attribute)
		{
			// Expects the attribute ID to start with the prefix; an ID shorter than the prefix
			// makes Substring throw ArgumentOutOfRangeException.
			name = attribute.ID.Substring(prefix.Length);
		}

		protected override void Initialize()
		{
			base.Initialize();

			// With no settings, Path keeps its previous value, which is null for a new instance.
			if (attribute.Settings == null)
				return;

			object path;

			// A stored non-string value is turned into text with ToString, and a stored null stays
			// null.
			if (attribute.Settings.TryGetValue("Path", out path))
				Path = path != null ? path.ToString() : null;
		}

		protected override void Flush()
		{
			attribute.Settings["Path"] = Path;

			base.Flush();
		}

		public override string GetValue(EnvironmentContext context)
		{
			// Both scopes wrap the whole lookup and are disposed on every return or throw, so the
			// caller's cache and environment come back afterwards.
			var cacheScope = new CacheScope(CacheBehavior.Fresh, CacheAccess.ReadWrite, QueryOptions.None);

			using (cacheScope)
			using (new EnvironmentScope(EnvironmentContext.System))
			{
				// When the link is a credential template, the template ID is looked up among the
				// caller's workspace credentials. The result is null if there is no workspace or
				// no match, and the method throws if the credential is found but not configured.
				var entity = Link;

				// See if the variable is linked to a credential.
				if (entity is CredentialTemplate)
				{
					// Return credential by reference.
					var credential = (context.Workspace != null) ? context.Workspace.Credentials.Get(context, entity.ID, CacheBehavior.Fresh) : (WorkspaceCredential)null;

					if (credential == null)
						return null;

					if (!credential.IsConfigured)
						throw new GaldezoVariableCredentialNotConfiguredException(credential);

					return VariableDynamic.GetValue(context, credential, Path);
				}

				return VariableDynamic.GetValue(context, entity, Path);
			}
		}

		/// <summary>
		/// Maps the path to a property according to the entity type, using ordinal, case-sensitive
		/// matching, so "username" returns null. "UserName" works for any Credential, but
		/// "Password" works only for a CredentialStatic. A License answers only "Password", with
		/// its license key. Any other type or name returns null.
		/// </summary>
		private static string GetValue(EnvironmentContext context, Entity<Guid> entity, string name)
		{
			switch (entity)
			{
				case Credential credential:
					// Check named properties.
					if (String.Equals(name, "UserName"))
					{
						return credential.Username;
					}

					switch (entity)
					{
						case CredentialStatic credentialStatic when String.Equals(name, "Password"):
							return credentialStatic.GetPassword();
					}

					break;

				case License license:
					// Check named properties.
					if (String.Equals(name, "Password"))
					{
						return license.LicenseKey;
					}

					break;

				// A workspace credential's user name depends on the requesting user from the
				// context.
				case WorkspaceCredential workspaceCredential:
					// Check named properties.
					if (String.Equals(name, "UserName"))
					{
						return workspaceCredential.GetUserName(context.User);
					}
					else if (String.Equals(name, "Password"))
					{
						return workspaceCredential.GetPassword();
					}

					break;
			}

			// Not found.
			return null;
		}
	}

	public class VariableStatic : Variable
	{
		private string _value;

		[RestProperty(Required = true, Access = RestPropertyAccessFlags.Default, Nullable = false, Searchable = true)]
		public string ID
		{
			get { return name; }
			set
			{
				if (attribute.ObjectState != DataObjectState.New)
				{
					throw new ArgumentException("Variable already configured", "value");
				}

				name = value;

				attribute.ID = prefix + value;
			}
		}

		public override VariableType Type
		{
			get { return VariableType.Static; }
		}

		[RestProperty(Required = true, Nullable = false)]
		public override string Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public VariableStatic()
			: base(new EntityAttribute(new Galdezo.Server.DAL.EntityAttribute() { System = true }))
		{
		}

		internal VariableStatic(EntityAttribute attribute)
			: base(attribute)
		{
			name = attribute.ID.Substring(prefix.Length);
		}

		protected override void Initialize()
		{
			base.Initialize();

			if (attribute.Settings == null)
				return;

			object value;

			if (attribute.Settings.TryGetValue("Value", out value))
				Value = value != null ? value.ToString() : null;
		}

		protected override void Flush()
		{
			attribute.Settings["Value"] = Value;
            
			base.Flush();
		}

		/// <summary>
		/// Both overloads return the stored value, and the context is ignored.
		/// </summary>
		public override string GetValue()
		{
			return Value;
		}

		public override string GetValue(EnvironmentContext context)
		{
			return Value;
		}
	}
}
