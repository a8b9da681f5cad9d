/*
 * Two metric kinds: Unknown at 0 and Counter at 1.
 */
namespace Galdezo.Server.BLL
{
    public enum MetricKind
    {
        Unknown = 0,
        Counter = 1
    }
}
