/*
 * Write level: Passwords permits password changes only, and Enabled also permits account creation.
 */
namespace Galdezo.Server.IdentitySource.Ldap
{
    public enum WriteMode
    {
        Disabled,
        Passwords,
        Enabled
    }
}
