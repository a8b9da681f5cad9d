/*
 * Six server update statuses numbered 0 to 5, with Unknown as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum SystemUpdateServerStatus
    {
        Unknown = 0,
        Current = 1,
        OutDated = 2,
        Failed = 3,
        Pending = 4,
        InProgress = 5
    }
}
