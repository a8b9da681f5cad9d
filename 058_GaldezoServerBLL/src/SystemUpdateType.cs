/*
 * Two update types: Unknown at 0 and Server at 1.
 */
namespace Galdezo.Server.BLL
{
    public enum SystemUpdateType
    {
        Unknown = 0,
        Server = 1
    }
}
