/*
 * Empty ProfileAttribute subtype; it adds no members or overrides.
 */
namespace Galdezo.Server.IdentityProvider.Saml2.ProfileAttributes
{
	public class OktaGroupMembership : ProfileAttribute
	{
	}
}
