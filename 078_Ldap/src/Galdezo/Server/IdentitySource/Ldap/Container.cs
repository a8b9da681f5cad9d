/*
 * Exposes a directory container as a REST resource, copying its DN and its display name (as Name)
 * once when built from the LDAP-layer container.
 */
using Galdezo.Rest;

namespace Galdezo.Server.IdentitySource.Ldap
{
  [RestResource]
  public class Container
  {
    [RestProperty]
    public string DN { get; private set; }

    [RestProperty]
    public string Name { get; private set; }

    internal Container(global::Galdezo.Ldap.Container container)
    {
      DN = container.DN;
      Name = container.DisplayName;
    }
  }
}
