/*
 * Wraps API identities, which are keyed by a string ID rather than a Guid, and converts raw
 * identity objects to the matching wrapper. GetType is the last step of Entity.NewEntity, and
 * IdentityRef is a lighter view that is not an entity.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class Identity : Entity<System.String>
	{
		private readonly API.Identity _Identity;

		public API.IdentityType Type
		{
			get { return _Identity.Type; }
		}

		public string Name
		{
			get { return _Identity.Name; }
		}

		public string DisplayName
		{
			get { return _Identity.DisplayName; }
		}

		internal Identity(API.Identity identity) : base(identity.ID)
		{
			_Identity = identity;
		}

		internal API.Identity GetIdentity()
		{
			return _Identity;
		}

		internal static object GetType(object obj)
		{
			// Group is tested before Identity because API.Group converts to API.Identity, as the
			// Group wrapper's base call shows. Reversing the order would wrap every group as a
			// plain Identity. Unmatched objects, null included, are returned unchanged.
			switch (obj)
			{
				case API.User user:
					return new User(user);
				case API.Group user:
					return new Group(user);
				case API.Identity user:
					return new Identity(user);
				case API.IdentityRef entityref:
					return new IdentityRef(entityref);
			}
			return obj;
		}
	}

	public class IdentityRef
	{
		private readonly API.IdentityRef _IdentityRef;

		public string ID
		{
			get { return _IdentityRef.ID; }
		}

		public API.IdentityType Type
		{
			get { return _IdentityRef.Type; }
		}

		public string Name
		{
			get { return _IdentityRef.Name; }
		}

		public string DisplayName
		{
			get { return _IdentityRef.DisplayName; }
		}

		internal IdentityRef(API.IdentityRef identityRef)
		{
			_IdentityRef = identityRef;
		}

		internal static IdentityRef FromIdentityRef(API.IdentityRef identityRef)
		{
			// Returns null for a null reference instead of building a wrapper around it.
			if (identityRef == null)
				return null;
			return new IdentityRef(identityRef);
		}
	}
}
