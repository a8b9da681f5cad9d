/*
 * Connector schedule stages for checking, preparing and applying updates, and a base-or-subtree
 * search scope.
 */
namespace Galdezo.API.Server.V2
{
  public enum ConnectorScheduleType
  {
    CheckForUpdates = 0,
    PrepareUpdates = 1,
    ApplyUpdates = 2,
  }

  public enum ContextSearchScope
  {
    Base = 0,
    Subtree = 1,
  }
}
