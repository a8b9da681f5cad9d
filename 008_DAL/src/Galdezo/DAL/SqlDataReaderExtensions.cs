/*
 * Adds SqlDataReader reads that reinterpret column values: a DateTime marked as UTC, signed
 * integers as unsigned ones of the same width, an 8-byte binary value as a big-endian ulong, and a
 * whole binary column as a byte array.
 */
using System;
using System.Data.SqlClient;

namespace Galdezo.DAL
{
    public static class SqlDataReaderExtensions
    {
        public static DateTime GetDateTimeUtc(this SqlDataReader reader, int i)
        {
            return DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc);
        }

        public static ushort GetUInt16(this SqlDataReader reader, int i)
        {
            // Keeps the bits, so -1 reads as 65535.
            return unchecked((ushort)reader.GetInt16(i));
        }

        public static uint GetUInt32(this SqlDataReader reader, int i)
        {
            return unchecked((uint)reader.GetInt32(i));
        }

        public static ulong GetUInt64(this SqlDataReader reader, int i)
        {
            return unchecked((ulong)reader.GetInt64(i));
        }

        public static ulong GetTimestamp(this SqlDataReader reader, int i)
        {
            var bytes = new byte[8];
            reader.GetBytes(i, 0, bytes, 0, 8);
            // bytes[0] is the most significant byte, so 00 00 00 00 00 00 01 02 gives 258.
            return (ulong)bytes[0] << 56 |
                   (ulong)bytes[1] << 48 |
                   (ulong)bytes[2] << 40 |
                   (ulong)bytes[3] << 32 |
                   (ulong)bytes[4] << 24 |
                   (ulong)bytes[5] << 16 |
                   (ulong)bytes[6] << 8 |
                   bytes[7];
        }

        public static byte[] GetBytes(this SqlDataReader reader, int i)
        {
            // A null buffer makes GetBytes return the field length, which sizes the array for the
            // second call.
            var bytes = new byte[reader.GetBytes(i, 0, null, 0, 0)];
            reader.GetBytes(i, 0, bytes, 0, bytes.Length);

            return bytes;
        }
    }
}
