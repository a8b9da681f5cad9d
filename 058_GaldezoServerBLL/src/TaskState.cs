/*
 * Seven task states numbered 0 to 6, with Queued as the zero default.
 */
namespace Galdezo.Server.BLL
{
    public enum TaskState
    {
        Queued = 0,
        InProgress = 1,
        Success = 2,
        Failed = 3,
        Cancelled = 4,
        Suspended = 5,
        Continue = 6
    }
}
