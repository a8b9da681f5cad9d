/*
 * Describes one search base for directory lookups: the OU to search, whether only that entry or
 * its whole subtree is searched, and whether users and groups are looked up there.
 */
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.IdentitySource.Ldap
{
	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	public class Context
	{
		[RestProperty(Required = true, Nullable = false)]
		public string OU { get; set; }

		[RestProperty]
		public ContextSearchScope Scope { get; set; } = ContextSearchScope.Subtree;

		[RestProperty]
		public bool Users { get; set; } = true;

		[RestProperty]
		public bool Groups { get; set; } = true;
	}
}
