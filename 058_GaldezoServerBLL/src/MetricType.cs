/*
 * Eight metric types stored as short, numbered 0 to 7 with None as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum MetricType : short
    {
        None = 0,
        Launched = 1,
        BandwidthIn = 2,
        BandwidthOut = 3,
        WebRequests = 4,
        RestRequests = 5,
        AgentRefresh = 6,
        AgentPing = 7
    }
}
