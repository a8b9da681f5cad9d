/*
 * Selects the directory schema flavour; Provider's Config defaults to ActiveDirectory.
 */
namespace Galdezo.Server.IdentitySource.Ldap
{
    public enum LdapSchemaType
    {
        ActiveDirectory =  1,
        eDirectory = 2,
        JumpCloud = 3,
    }
}
