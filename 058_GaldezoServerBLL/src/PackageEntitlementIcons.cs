/*
 * REST and JSON data object with four flags for where a package entitlement's icons appear; only
 * Workspace defaults to true.
 */
using System;
using Galdezo.Rest;
using Galdezo.Json;

namespace Galdezo.Server.BLL
{
  [RestResource]
  [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
  public class PackageEntitlementIcons
  {
    [RestProperty]
    public Boolean Desktop { get; set; } = false;

    [RestProperty]
    public Boolean Taskbar { get; set; } = false;

    [RestProperty]
    public Boolean StartMenu { get; set; } = false;

    [RestProperty]
    public Boolean Workspace { get; set; } = true;
  }
}
