/*
 * Three satellite content modes numbered 0 to 2, with Disabled as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum ServerSatelliteContentMode
    {
        Disabled = 0,
        OnDemand = 1,
        Synchronized = 2
    }
}
