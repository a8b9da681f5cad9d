/*
 * Presents a device collection as a read-only identity owned by a Provider. The Provider also
 * builds one from a record it creates in memory for its built-in collection. Names come from the
 * record, setters throw, and Delete and Update are refused.
 */
using Galdezo.Server.BLL;
using System;

namespace Galdezo.Server.IdentitySource.Local
{
	public class DeviceCollection : Identity
	{
		private readonly DAL.DeviceCollection _DeviceCollection;
		private readonly Provider _Provider;
		private readonly string _ID;

		public override string ID { get { return this._ID; } }

		public override string Name
		{
			get
			{
				return this._DeviceCollection.Name;
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public override string DisplayName
		{
			get
			{
				return this._DeviceCollection.Name;
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public override IdentityType Type { get { return IdentityType.DeviceCollection; } }

		public override IEntity Parent
		{
			get
			{
				return this._Provider;
			}
		}

		internal DeviceCollection(Provider provider, DAL.DeviceCollection collection)
		{
			this._Provider = provider;
			this._DeviceCollection = collection;
			// The ID is a prefix plus the collection GUID; for the built-in collection that GUID
			// is Provider.DefaultCollectionId.
			this._ID = string.Intern(d.be("", 57967) + this._DeviceCollection.ID.ToString());
		}

		protected override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Refusing these actions means neither stored nor built-in collections can be changed
			// through this identity.
			if (action.Equals("Delete") || action.Equals("Update")) return false;
			else return base.IsAuthorized(environment, action);
		}
	}
}
