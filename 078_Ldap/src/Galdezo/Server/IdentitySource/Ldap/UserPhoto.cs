/*
 * Photo mode: Enabled fetches from the directory, while Cached uses bytes loaded with the entry.
 */
namespace Galdezo.Server.IdentitySource.Ldap
{
    public enum UserPhoto
    {
        Disabled,
        Enabled,
        Cached
    }
}
