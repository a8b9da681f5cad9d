/*
 * Sixteen user attributes with implicit numbers, from UserName at 0 to DisplayName at 15;
 * inserting or reordering a member shifts the numbers of every member after it.
 */
namespace Galdezo.Server.BLL.IdpAttributes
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
