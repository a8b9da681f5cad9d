/*
 * Represents a saved view of one agency's entities: the name, description and entity type live on
 * the data-layer record, while the columns, sort and filters are kept in a Config object. On every
 * commit Config is serialized to JSON into the record's Settings. Initialize reads it back when an
 * existing record is wrapped or a new one has just been added. Delete and commit both check
 * authorization first, refuse builtin views, and turn data-layer reference and duplicate errors
 * into REST exceptions.
 */
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
	public class View : Entity<Guid, Galdezo.Server.DAL.View>, IEntity, IEntityName
	{
		private Guid agencyId;

		private Config config = new Config();

		/// <summary>
		/// Resolves through the agencyId field, which the internal constructor and the agencyID
		/// setter keep in step with the record's Parent.
		/// </summary>
		public override IEntity Parent { get { return Entities.Get(EnvironmentContext.Current?.Elevated, agencyId); } }

		[JsonObject(MemberSerialization.OptIn)]
		public class Config
		{
			public ViewSort sort;

			public ViewColumn[] columns = new ViewColumn[] { };

			public ViewFilters filters = new ViewFilters();
		}

		[RestProperty(Required = true, Nullable = false, Searchable = true)]
		public string Name { get { return data.Name; } set { data.Name = value; } }

		[RestProperty()]
		public bool Builtin { get { return data.Builtin; } }

		[RestProperty(Required = true, Access = RestPropertyAccessFlags.Default)]
		public EntityType Entity { get { return (EntityType)data.EntityType; } set { data.EntityType = (byte)value; } }

		[RestProperty(Access = RestPropertyAccessFlags.Default)]
		public string Type { get { return data.SubType; } set { data.SubType = value; } }

		[RestProperty(Searchable = true)]
		public string Description { get { return data.Description; } set { data.Description = value; } }

		[RestProperty(Nullable = false)]
		public ViewColumn[] Columns { get { return config.columns; } set { config.columns = value; } }
		
		[RestProperty()]
		public ViewSort Sort { get { return config.sort; } set { config.sort = value; } }

		[RestProperty()]
		public ViewFilters Filters { get { return config.filters; } set { config.filters = value; } }

		[RestProperty()]
		public EntityRef Source { get { return EntityRef.Get(EnvironmentContext.Current.Elevated, data.Parent); } }

		/// <summary>
		/// The setter writes both the record's Parent and the agencyId field, so Parent and Source
		/// resolve the same agency.
		/// </summary>
		internal Guid agencyID { get { return data.Parent; } set { agencyId = data.Parent = value; } }

		public View() : base(new Galdezo.Server.DAL.View() { Builtin = false })
		{
		}

		internal View(Galdezo.Server.DAL.View data, Guid agencyId) : base(data)
		{
			this.agencyId = agencyId;

			// A record not yet stored has no Settings to read, so config keeps its default of no
			// columns, no sort and empty filters.
			if (data.ObjectState == Galdezo.DAL.DataObjectState.New)
				return;

			Initialize();
		}

		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			if (Builtin && !action.Equals(AccessType.Edit))
				return false;

			return base.IsAuthorized(environment, action);
		}

		protected void Initialize()
		{
			if (string.IsNullOrEmpty(data.Settings))
				config = new Config();
			else
				config = JsonSerializer.FromString<Config>(data.Settings, System.Contract);
		}

		protected override void InternalDelete(EnvironmentContext context)
		{
			if (!Authorized(context, AccessType.Delete))
				throw new RestAccessDeniedException();

			if (Builtin)
				throw new InvalidOperationException();

			try
			{
				DAL.Views.Remove(data.ID);
			}
			catch (Galdezo.DAL.DalException exception)
			{
				switch (exception)
				{
					case Galdezo.DAL.DalReferencedException re:
						// A view that is still referenced is reported by its name; any other
						// data-layer error is rethrown unchanged.
						throw new RestResourceReferencedException(Name);
				}
				throw;
			}

		}

		protected internal override void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state)
		{
			if (!Authorized(context, state == Galdezo.DAL.DataObjectState.New ? AccessType.Add : AccessType.Edit))
				throw new RestAccessDeniedException();

			if (Builtin)
				throw new InvalidOperationException();

			// Serialized before the write so the stored Settings reflect the current Columns, Sort
			// and Filters.
			data.Settings = JsonSerializer.ToString(config, System.Contract);

			try
			{
				if (state == Galdezo.DAL.DataObjectState.New)
				{
					DAL.Views.Add(data);
					// Re-reads config from the Settings just written, so the in-memory copy
					// matches what was stored.
					Initialize();
				}
				else
					DAL.Views.Modify(data);
			}
			catch (Galdezo.DAL.DalException exception)
			{
				switch (exception)
				{
					case Galdezo.DAL.DalDuplicateException de:
						throw new RestDuplicateResourceException("View");
				}
				throw;
			}

		}
	}
}
