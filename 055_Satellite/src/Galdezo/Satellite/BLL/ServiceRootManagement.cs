using System;

using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Satellite.DAL;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// The root level for the webapi.
  /// </summary>
  [RestResource]
  public class ServiceRootManagement : ServiceRoot
  {
    /// <summary>
    /// The global identifier of the object.
    /// </summary>
    public override Guid ID
    {
      get { return Database.ID; }
    }

    /// <summary>
    /// Access to the zones.
    /// </summary>
    [RestProperty]
    public Zones Zones => Database.Zones;

    /// <summary>
    /// The users object.
    /// </summary>
    [RestProperty]
    public Users Users => Database.Users;

    /// <summary>
    /// Gets the settings.
    /// </summary>
    [RestProperty]
    public Settings Settings => Database.Settings;
  }
}
