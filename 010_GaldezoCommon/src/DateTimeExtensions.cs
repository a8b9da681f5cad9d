using System;

namespace Galdezo.Common
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Rounds down to the last whole multiple of <paramref name="interval"/> (counted from
        /// DateTime.MinValue), keeping the kind; e.g. 10:37 becomes 10:30 for 15 minutes.
        /// </summary>
        public static DateTime RoundDown(this DateTime value, TimeSpan interval)
        {
            return new DateTime(value.Ticks - value.Ticks % interval.Ticks, value.Kind);
        }

        /// <summary>
        /// Rounds up to the next whole multiple of <paramref name="interval"/>, keeping the kind;
        /// a value that is one already stays.
        /// </summary>
        public static DateTime RoundUp(this DateTime value, TimeSpan interval)
        {
            return new DateTime((value.Ticks + interval.Ticks - 1) / interval.Ticks * interval.Ticks, value.Kind);
        }
    }
}
