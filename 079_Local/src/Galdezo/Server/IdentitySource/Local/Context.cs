/*
 * Presents a stored context record as a read-only identity owned by a Provider. Both names come
 * from the record, their setters throw, and Delete and Update are refused before the base check
 * runs.
 */
using Galdezo.Server.BLL;
using System;

namespace Galdezo.Server.IdentitySource.Local
{
	public class Context : Identity
	{
		private readonly DAL.Context _Context;
		private readonly Provider _Provider;
		private readonly string _ID;

		public override string ID { get { return this._ID; } }

		public override string Name
		{
			get
			{
				return this._Context.Name;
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
				return this._Context.Name;
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public override IdentityType Type { get { return IdentityType.Context; } }

		public override IEntity Parent
		{
			get
			{
				return this._Provider;
			}
		}

		internal Context(Provider provider, DAL.Context context)
		{
			this._Provider = provider;
			this._Context = context;
			// The ID is a fixed prefix plus the record's GUID, interned so that equal IDs share
			// one string instance.
			this._ID = string.Intern(d.be("", 61015) + this._Context.ID.ToString());
		}

		protected override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// An ordinal, case-sensitive match, so any other spelling of these actions falls
			// through to the base check.
			if (action.Equals("Delete") || action.Equals("Update")) return false;
			else return base.IsAuthorized(environment, action);
		}
	}
}
