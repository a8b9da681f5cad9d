using System;

namespace Galdezo.Cache
{
    /// <summary>
    /// Millisecond clock and elapsed-time tests shared by the cache; all values are UTC
    /// milliseconds since DateTime.MinValue.
    /// </summary>
    public static class CacheTicker
    {
        #region Read Only Properties

        /// <summary>
        ///     Returns the current Timestamp in Milliseconds.
        /// </summary>
        public static long Current
        {
            get
            {
                // One tick is 100 ns, so dividing by 10000 gives whole milliseconds, e.g. 25000
                // ticks become 2 ms.
                return DateTime.UtcNow.Ticks / 10000;
            }
        }

        #endregion Read Only Properties

        #region Methods

        /// <summary>
        ///     Determine if Current time is Past the Expires Time
        /// </summary>
        /// <param name="started">Time Value that Operation Started</param>
        /// <param name="expires">Age in Milliseconds before this Expires.</param>
        public static bool HasElapsed(long started, int expires)
        {
            // Strictly greater, so exactly reaching started + expires does not yet count as
            // elapsed.
            return DateTime.UtcNow.Ticks / 10000 > started + expires;
        }

        /// <summary>
        ///     Determine if Current time is Past the Expires Time
        /// </summary>
        /// <param name="now">Time Value to compare against</param>
        /// <param name="started">Time Value that Operation Started</param>
        /// <param name="expires">Age in Milliseconds before this Expires.</param>
        public static bool HasElapsed(long now, long started, int expires)
        {
            // Lets callers read the clock once and test many values against the same instant.
            return now > started + expires;
        }

        #endregion Methods
    }
}
