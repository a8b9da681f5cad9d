/*
 * Serves as the empty abstract REST base type for federation settings such as OAuth2Config.
 */
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.IdentitySource.Ldap
{
	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	public abstract class FederationConfig
	{
	}
}
