/*
 * Defines two search scope values for directory searches: Base or Subtree.
 */
namespace Galdezo.Server.IdentitySource.Ldap
{
    public enum ContextSearchScope
    {
        Base,
        Subtree
    }
}
