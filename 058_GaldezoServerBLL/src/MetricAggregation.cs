/*
 * Four aggregations numbered 1 to 4, so a zero value matches no member.
 */
namespace Galdezo.Server.BLL
{
    public enum MetricAggregation
    {
        Sum = 1,
        Average = 2,
        Min = 3,
        Max = 4
    }
}
