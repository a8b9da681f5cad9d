/*
 * User fields that the User profile attribute can emit; each one has its own case there.
 */
namespace Galdezo.Server.IdentityProvider.Saml2.ProfileAttributes
{
	public enum UserAttribute
	{
		UserName,
		UserPrincipalName,
		Memberships,
		Description,
		JobTitle,
		Department,
		Company,
		Street,
		PostalCode,
		City,
		Country,
		Mail,
		Telephone,
		Mobile,
		Fax,
		DisplayName
	}
}
