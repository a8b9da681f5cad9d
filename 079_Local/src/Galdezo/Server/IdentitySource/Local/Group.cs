/*
 * Supplies the one built-in group of a local Provider. Its ID, name and display name are fixed
 * strings, not stored data, and it cannot be renamed, updated or deleted.
 */
using System;
using Galdezo.Server.BLL;

namespace Galdezo.Server.IdentitySource.Local
{
	public class Group : BLL.Group
	{
		private readonly Provider _Provider;

		/// <summary>
		/// Provider.Get returns this group when a non-GUID id equals either this value or Name.
		/// </summary>
		public override string ID { get { return d.be("", 57504); } }

		public override string Name
		{
			get
			{
				return d.be("", 63626);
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
				return d.be("", 57943);
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public override IEntity Parent
		{
			get
			{
				return this._Provider;
			}
		}

		internal Group(Provider provider)
		{
			this._Provider = provider;
		}

		protected override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			if (action.Equals("Delete") || action.Equals("Update")) return false;
			else return base.IsAuthorized(environment, action);
		}
	}
}
