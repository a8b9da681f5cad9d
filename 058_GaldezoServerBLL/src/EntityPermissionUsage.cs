/*
 * REST resource pairing an identity with an entity, both settable only inside this assembly.
 */
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
  [RestResource]
  public class EntityPermissionUsage
  {
    #region Partition: Properties
    [RestProperty]
    public IdentityRef Identity { get; internal set; }

    [RestProperty]
    public EntityRef Entity { get; internal set; }
    #endregion
  }
}
