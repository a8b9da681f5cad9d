using System;
using System.Security.Cryptography;

namespace Galdezo.DAL
{
    /// <summary>
    /// Makes identifiers that grow with time in SQL Server's uniqueidentifier order, so new rows
    /// go to the end of an index keyed on them.
    /// </summary>
    public static class SequentialGuid
    {
        private static readonly object sync = new object();
        private static long lastTime;
        private static int sequence;

        public static Guid NewGuid()
        {
            long time;
            int count;
            lock (sync)
            {
                // Milliseconds since 1 January 1; within one millisecond a counter keeps the order.
                time = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                if (time <= lastTime)
                {
                    time = lastTime;
                    if (++sequence > ushort.MaxValue)
                    {
                        time = ++lastTime;
                        sequence = 0;
                    }
                }
                else
                {
                    lastTime = time;
                    sequence = 0;
                }
                count = sequence;
            }

            var bytes = new byte[16];
            RandomNumberGenerator.Fill(bytes.AsSpan(0, 8));

            // SQL Server compares bytes 10 to 15 first, then 8 and 9, each group from its first byte.
            bytes[8] = (byte)(count >> 8);
            bytes[9] = (byte)count;
            for (var i = 15; i >= 10; i--, time >>= 8)
                bytes[i] = (byte)time;

            return new Guid(bytes);
        }
    }
}
