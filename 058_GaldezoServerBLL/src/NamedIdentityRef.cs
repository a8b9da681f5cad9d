/*
 * Builds identity references that also carry a name and a display name. The Get overloads look up
 * an identity by id and fall back to a reference built from the raw id when the lookup finds
 * nothing. They return null for a null id or identity, and the overload without a context uses the
 * current environment context.
 */
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	public class NamedIdentityRef : IdentityRef
	{
		readonly string _name;
		readonly string _displayName;

		[RestProperty(Searchable = true)]
		public string Name => _name;
		[RestProperty(Searchable = true)]
		public string DisplayName => _displayName;

		NamedIdentityRef(Identity identity) : base(identity, IdentityRefType.Minimal)
		{
			_name = identity.Name;
			_displayName = string.IsNullOrWhiteSpace(identity.DisplayName) ? identity.Name : identity.DisplayName;
		}
		NamedIdentityRef(string user) : base(user, IdentityRefType.Minimal)
		{
			_name = user;
			_displayName = user;
		}

		public static NamedIdentityRef Get(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default)
		{
			if (id == null) return null;
			Identity identity = Identities.Lookup(context, id, behavior);
			// An unknown id still yields a reference, with the id used as both the name and the
			// display name.
			if (identity == null) return new NamedIdentityRef(id);
			return new NamedIdentityRef(identity);
		}

		public static NamedIdentityRef Get(string id, CacheBehavior behavior = CacheBehavior.Default)
		{
			return Get(EnvironmentContext.Current, id, behavior);
		}

		public static NamedIdentityRef Get(Identity entity)
		{
			if (entity == null) return null;
			return new NamedIdentityRef(entity);
		}
	}
}
