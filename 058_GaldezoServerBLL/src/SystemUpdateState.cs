/*
 * Four update states numbered 0 to 3, with Available as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum SystemUpdateState
    {
        Available = 0,
        Unavailable = 1,
        Disabled = 2,
        Superseded = 3
    }
}
