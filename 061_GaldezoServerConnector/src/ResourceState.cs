/*
 * Four resource states numbered 0 to 3, with Disabled as zero.
 */
namespace Galdezo.Server.Connector
{
    public enum ResourceState
    {
        Disabled = 0,
        Enabled = 1,
        Unlicensed = 2,
        Unsupported = 3
    }
}
