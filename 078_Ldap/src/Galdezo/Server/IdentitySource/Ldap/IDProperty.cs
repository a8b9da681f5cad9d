/*
 * Selects whether a user's key is built from its directory Name or its ID.
 */
namespace Galdezo.Server.IdentitySource.Ldap
{
    public enum IDProperty
    {
        Name,
        ID
    }
}
