/*
 * Numbered kinds of identity, with zero reserved for an unknown kind.
 */
namespace Galdezo.API.Server.V2
{
  public enum IdentityType
  {
    Unknown = 0,
    User = 1,
    Group = 2,
    Device = 3,
    Collection = 4,
  }
}
