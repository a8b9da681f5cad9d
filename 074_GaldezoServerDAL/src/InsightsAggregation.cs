namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Aggregation types
    /// </summary>
    public enum InsightsAggregation
    {
        /// <summary>
        /// Sum of values
        /// </summary>
        Sum = 1,

        /// <summary>
        /// Average of values
        /// </summary>
        Average = 2,

        /// <summary>
        /// Minimum value
        /// </summary>
        Min = 3,

        /// <summary>
        /// Maximum value
        /// </summary>
        Max = 4
    }
}
