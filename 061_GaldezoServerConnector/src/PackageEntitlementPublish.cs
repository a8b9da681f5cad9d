/*
 * Four publish modes numbered 0 to 3, with Hidden as zero.
 */
namespace Galdezo.Server.Connector
{
    public enum PackageEntitlementPublish
    {
        Hidden = 0,
        Catalog = 1,
        Workspace = 2,
        Forced = 3
    }
}
