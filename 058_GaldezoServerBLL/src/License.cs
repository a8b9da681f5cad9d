/*
 * Entity for a license record in a zone, exposing the data row's fields as REST properties and
 * converting the stored byte Type and Unit to their enums. The zone id lives in the row's Parent
 * field and is reached through Parent and LicenseZone. Packages hands out the package collection
 * keyed by this license's ID. Commit adds or modifies the row depending on its state, and Delete
 * removes it by ID. Both run an authorization check first and turn data-layer duplicate or
 * reference errors into REST errors.
 */
using System;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;

using Dal = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL {
	public class License : Entity<Guid, Galdezo.Server.DAL.License>, IEntity, IEntityName {
		[RestProperty(Required = true, Nullable = false, Searchable = true)]
		public string Name {
			get { return data.Name; }
			set { data.Name = value;  }
		}

		[RestProperty]
		public LicenseType Type {
			// The stored byte is cast without a range check, so a value outside the enum's defined
			// members comes back as an undefined enum value.
			get { return (LicenseType)data.Type; }
			set { data.Type = (byte)value; }
		}

		[RestProperty]
		public LicenseUnit Unit {
			get { return (LicenseUnit)data.Unit; }
			set { data.Unit = (byte)value; }
		}

		[RestProperty]
		public int Count {
			get { return data.Count; }
			set { data.Count = value; }
		}

		[RestProperty(Required = true, Nullable = false)]
		public string Cost {
			get { return data.Cost; }
			set { data.Cost = value; }
		}

		[RestProperty]
		public bool Enforce {
			get { return data.Enforce; }
			set { data.Enforce = value; }
		}

		[RestProperty]
		public string LicenseKey {
			get { return data.LicenseKey; }
			set { data.LicenseKey = value; }
		}

		[RestProperty(Searchable = true)]
		public string Description {
			get { return data.Description; }
			set { data.Description = value; }
		}

		public override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent);

		internal Guid LicenseZone {
			get { return data.Parent; }
			set { data.Parent = value; }
		}

		[RestProperty]
		public LicensePackages Packages => LicensePackages.Instance(ID);

		public License() : base(new Galdezo.Server.DAL.License()) {
		}

		internal License(Galdezo.Server.DAL.License dao) : base(dao) {
		}

		protected override void InternalDelete(EnvironmentContext context) {
			if(!Authorized(context, Properties.Resources.Delete))
				throw new RestAccessDeniedException();

			try {
				Dal.Licenses.Remove(ID);
			} catch(DalException ex) {
				// A license that is still referenced is reported by its Name, not its ID; other
				// data-layer errors are rethrown.
				if(ex is DalReferencedException)
					throw new RestResourceReferencedException(Name);

				throw;
			}
		}

		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state) {
			if(!Authorized(context, state == DataObjectState.New ? "" : ""))
				throw new RestAccessDeniedException();
			
			try {
				// New rows are inserted and existing ones modified. A duplicate reported by the
				// data layer in either case maps to a REST duplicate error with a name-conflict
				// message.
				if(state == DataObjectState.New)
					Dal.Licenses.Add(data);
				else
					Dal.Licenses.Modify(data);
			} catch(DalException ex) {
				if(ex is DalDuplicateException)
					throw new RestDuplicateResourceException("A license with that name already exists in repository");

				throw;
			}
		}
	}
}
