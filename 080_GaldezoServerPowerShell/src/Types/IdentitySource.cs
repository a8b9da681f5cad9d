/*
 * Read-only wrapper over an API identity source, keyed by Guid, that exposes its name, flags,
 * authentication methods, policies and filters as the API supplies them. The icon is the only
 * value converted; it is turned into a Content wrapper once by the constructor. GetIdentitySource
 * hands the raw object back, and Entity.GetID uses it to recover the API object.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class IdentitySource : Entity<Guid>
	{
		private readonly API.IdentitySource _IdentitySource;
		private readonly Content _Icon;

		public Content Icon
		{
			get { return _Icon; }
		}

		public API.AuthenticationMethod[] Methods
		{
			get { return _IdentitySource.Methods; }
		}

		public string Name
		{
			get { return _IdentitySource.Name; }
		}

		public string DisplayName
		{
			get { return _IdentitySource.DisplayName; }
		}

		public bool Enabled
		{
			get { return _IdentitySource.Enabled; }
		}

		public bool Hidden
		{
			get { return _IdentitySource.Hidden; }
		}

		public string Description
		{
			get { return _IdentitySource.Description; }
		}

		public string Type
		{
			get { return _IdentitySource.Type; }
		}

		public Dictionary<string, object> ContactFilters
		{
			get { return _IdentitySource.ContactFilters; }
		}

		public API.AccountLockoutPolicy AccountLockoutPolicy
		{
			get { return _IdentitySource.AccountLockoutPolicy; }
		}

		public API.PasswordPolicy PasswordPolicy
		{
			get { return _IdentitySource.PasswordPolicy; }
		}

		public API.AuthenticatorIdentitySources AuthenticatorIdentitySources
		{
			get { return _IdentitySource.AuthenticatorIdentitySources;  }
		}

		internal IdentitySource(API.IdentitySource identitySource) : base(identitySource.ID)
		{
			_IdentitySource = identitySource;
			// Converted once and cached, so Icon returns the same Content instance on every read
			// instead of calling fromApi again.
			_Icon = Content.fromApi(identitySource.Icon);
		}

		internal API.IdentitySource GetIdentitySource()
		{
			return _IdentitySource;
		}
	}
}
