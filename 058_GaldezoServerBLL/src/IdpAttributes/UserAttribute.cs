/*
 * Selects which current-user field User.GetValues reads; every member needs a case there.
 */
namespace Galdezo.Server.BLL.IdpAttributes
{
	public enum UserAttribute
	{
		UserName,
		UserPrincipalName,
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
		Memberships,
		DisplayName
	}
}
