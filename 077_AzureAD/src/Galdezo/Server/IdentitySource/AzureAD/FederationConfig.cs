/*
 * Abstract base for federation settings, marked as a REST resource with opt-out JSON member
 * serialization.
 */
using Galdezo.Rest;
using Galdezo.Json;

namespace Galdezo.Server.IdentitySource.AzureAD
{
	[RestResource]
	[JsonObject( MemberSerialization.OptOut )]
	public abstract class FederationConfig
	{
		protected FederationConfig()
		{
		}
	}
}
