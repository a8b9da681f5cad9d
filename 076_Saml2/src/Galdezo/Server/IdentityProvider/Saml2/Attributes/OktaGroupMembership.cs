/*
 * Declares an attribute type with no members of its own, built on BLL.IdpAttribute.
 */
using Attribute = Galdezo.Server.BLL.IdpAttribute;

namespace Galdezo.Server.IdentityProvider.Saml2.Attributes
{
  public class OktaGroupMembership : Attribute
  {
  }
}
