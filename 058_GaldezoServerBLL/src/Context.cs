using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Context object using for authorization filtering based on connectivity
	/// </summary>
	/// <seealso cref="Entity{DataObject}" />
	/// <seealso cref="IEntityName" />
	public class Context : Entity<Guid, DAL.Context>, IEntityName
	{
		/// <summary>
		/// Script, a string representing the DSL script 
		/// </summary>
		protected readonly Script<EnvironmentContext> script;

		/// <summary>
		/// Name of the context
		/// </summary>
		[RestProperty(Required = true, Nullable = false, Searchable = true)]
		public string Name {
			get => data.Name;
			set => data.Name = value;
		}

		/// <summary>
		/// Type of the context
		/// </summary>
		[RestProperty]
		public ContextType Type => (ContextType)data.Type;

		/// <summary>
		/// The enabled status of the context.
		///
		/// Note: Enabling/disabling a zone does not propagate to the children contexts
		/// </summary>
		[RestProperty]
		public bool Enabled
		{
			get => data.Enabled;
			set => data.Enabled = value;
		}

		/// <summary>
		/// Priority the context gets evaluated
		///
		/// The higher the number the lower the priority is that the context gets evaluated.  Negative numbers indicate a high priority.
		/// </summary>
		[RestProperty]
		public int Priority
		{
			get => data.Priority;
			set => data.Priority = value;
		}

		/// <summary>
		/// Boolean indication if this context is used as authenticator context.
		/// </summary>
		[RestProperty]
		public bool Authenticator
		{
			get => data.Authenticator;
			set => data.Authenticator = value;
		}

		/// <summary>
		/// Short description of this context group
		/// </summary>
		[RestProperty(Searchable = true)]
		public string Description
		{
			get => data.Description;
			set => data.Description = value;
		}

		/// <summary>
		/// Script, a string representing the DSL script used to filter on
		/// </summary>
		[RestProperty(Access = RestPropertyAccessFlags.Read)]
		public virtual string Script
		{
			get => script.GetValue();
			set => throw new RestBadRequestException(Strings.elr("UqtnLxr1EKM2EvUaSbzzag(("));
		}

		/// <summary>
		/// The variables that are defined under this context group
		/// </summary>
		[RestProperty]
		public Variables Variables => Variables.Get(new[] { ID, data.Parent });

		/// <summary>
		/// The settings that are defined under this context group
		/// </summary>
		[RestProperty]
		public Settings Settings => Settings.Instance(new[] { ID, data.Parent, Database.System.ID }, SettingPlacement.Context);

		/// <summary>
		/// Linked devices under this context
		/// </summary>
		[RestProperty]
		public ContextDevices Devices => ContextDevices.Get(ID);

		/// <summary>
		/// Parent Zone of the Context
		/// </summary>
		public override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Read);

		internal Guid ParentId { get => data.Parent; set => data.Parent = value; }

		/// <summary>
		/// Default constructor.
		/// Note: Constructing a new object of Context will not write it automatically to the database unless Commit is called.
		/// </summary>
		public Context() : base(new DAL.Context()) { }

		internal Context(DAL.Context c) : base(c)
		{
			switch (c.Type)
			{
				case (byte)ContextType.Script:
					script = new EnvironmentContextScriptValue(c.Filter);
					break;

				case (byte)ContextType.Filter:
					script = new EnvironmentContextScriptFilter(c.Filter);
					break;

				default:
					throw new NotSupportedException();
			}
		}

		protected override void InternalDelete(EnvironmentContext context)
		{
			if (!Authorized(context, Strings.elr("UqtnLxr1EKM2EvUaSbzzaw((")))
				throw new RestAccessDeniedException();
			try
			{
				Galdezo.Server.DAL.Contexts.Remove(ID);
			}
			catch (DalException e)
			{
				if (e is DalReferencedException)
					throw new RestResourceReferencedException(Name);

				throw;
			}
		}

		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
		{
			if (!Authorized(context, state == DataObjectState.New ? Strings.elr("UqtnLxr1EKM2EvUaSbzzbg((") : Strings.elr("UqtnLxr1EKM2EvUaSbzzbA((")))
				throw new RestAccessDeniedException();

			switch (data.Type)
			{
				case (byte)ContextType.Script:
					data.Filter = ((EnvironmentContextScriptValue)script).Value;
					break;
				case (byte)ContextType.Filter:
					data.Filter = ((EnvironmentContextScriptFilter)script).FiltersValue;
					break;
				default:
					throw new NotSupportedException();
			}
			
			try
			{
				if (state == DataObjectState.New)
					DAL.Contexts.Add(data);
				else
					DAL.Contexts.Modify(data);
			}
			catch (DalException e)
			{
				if (e is DalDuplicateException)
					throw new RestDuplicateResourceException(nameof(Name));
				throw;
			}
		}

		/// <summary>
		/// Method for resolving wether the specified session metadata object matches the context's filter.
		/// Will use default filter flags.
		/// </summary>
		/// <param name="session">RestEntry containing the session which is to be matched on against the filter(s)</param>
		/// <returns>A RestEntry indicating wether the specified session matches the context's filter</returns>
		public bool Match(RestEntry session) => Match(session, RestFilterFlags.Default);

		/// <summary>
		/// Method for resolving wether the specified session metadata object matches the context's filter.
		/// </summary>
		/// <param name="session">RestEntry containing the session which is to be matched on against the filter(s)</param>
		/// <param name="flags">Filter flags</param>
		/// <returns>Boolean indicating wether the specified session matches the context's filter</returns>
		public bool Match(RestEntry session, RestFilterFlags flags) => script?.Match(session, flags) ?? true;

		/// <summary>
		/// Method for resolving wether a session built from the specified user, device and addresses matches the context's filter.
		/// </summary>
		/// <param name="user">User of the session</param>
		/// <param name="device">Device of the session</param>
		/// <param name="source">Source address of the session; the device's network address is used when not specified</param>
		/// <param name="forwarded">Forwarded address of the session</param>
		/// <param name="flags">Filter flags</param>
		/// <returns>Boolean indicating wether the session matches the context's filter</returns>
		[RestOperation(Type = RestOperationKind.Function)]
		public bool Match(User user = null, Device device = null, string source = null, string forwarded = null, RestFilterFlags flags = RestFilterFlags.Default)
		{
			var zone = Parent as Zone;
			var address = source != null ? IPAddress.Parse(source) : device?.Network?.IP;
			var token = EnvironmentContextToken.Create(zone, user, device, address, forwarded != null ? IPAddress.Parse(forwarded) : null, null, null, null);
			return Match(token.ToEntry(), flags);
		}
	}
}
