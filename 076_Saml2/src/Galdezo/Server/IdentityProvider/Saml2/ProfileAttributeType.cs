/*
 * Lists the kinds of profile attribute: mapped, fixed, and OktaGroupMembership.
 */
namespace Galdezo.Server.IdentityProvider.Saml2
{
	public enum ProfileAttributeType
	{
		Map,
		Static,
		OktaGroupMembership
	}
}
