/*
 * Six report statuses numbered 0 to 5, with Unconfigured as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum ReportInfoStatus
    {
        Unconfigured = 0,
        Disabled = 1,
        Configured = 2,
        Warning = 3,
        Failed = 4,
        Synchronized = 5
    }
}
