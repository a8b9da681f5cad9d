using System;
using System.Buffers.Binary;
using System.IO;

namespace Galdezo.Common
{
    /// <summary>
    /// Big-endian reads and writes on binary readers and writers.
    /// </summary>
    public static class BinaryExtensions
    {
        /// <summary>Reads an unsigned big-endian integer of <paramref name="size"/> bytes.</summary>
        public static UInt64 ReadBeUInt(this BinaryReader reader, int size)
        {
            UInt64 value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | reader.ReadByte();
            }
            return value;
        }

        /// <summary>Reads a big-endian integer of <paramref name="size"/> bytes.</summary>
        public static Int64 ReadBeInt(this BinaryReader reader, int size) => (Int64)reader.ReadBeUInt(size);

        public static UInt16 ReadBeUInt16(this BinaryReader reader) => BinaryPrimitives.ReadUInt16BigEndian(reader.ReadBytes(2));

        public static UInt32 ReadBeUInt32(this BinaryReader reader) => BinaryPrimitives.ReadUInt32BigEndian(reader.ReadBytes(4));

        public static UInt64 ReadBeUInt64(this BinaryReader reader) => BinaryPrimitives.ReadUInt64BigEndian(reader.ReadBytes(8));

        public static Int64 ReadBeInt64(this BinaryReader reader) => BinaryPrimitives.ReadInt64BigEndian(reader.ReadBytes(8));

        public static Single ReadBeSingle(this BinaryReader reader) => BinaryPrimitives.ReadSingleBigEndian(reader.ReadBytes(4));

        public static Double ReadBeDouble(this BinaryReader reader) => BinaryPrimitives.ReadDoubleBigEndian(reader.ReadBytes(8));

        /// <summary>Writes the low <paramref name="size"/> bytes of a value, big-endian.</summary>
        public static void WriteBe(this BinaryWriter writer, UInt64 value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
            {
                writer.Write((byte)(value >> (8 * i)));
            }
        }

        public static void WriteBe(this BinaryWriter writer, UInt64 value) => writer.WriteBe(value, 8);

        public static void WriteBe(this BinaryWriter writer, Int64 value) => writer.WriteBe((UInt64)value, 8);

        public static void WriteBe(this BinaryWriter writer, UInt32 value) => writer.WriteBe(value, 4);

        public static void WriteBe(this BinaryWriter writer, Int32 value) => writer.WriteBe((UInt32)value, 4);

        public static void WriteBe(this BinaryWriter writer, UInt16 value) => writer.WriteBe(value, 2);

        public static void WriteBe(this BinaryWriter writer, Int16 value) => writer.WriteBe((UInt16)value, 2);

        public static void WriteBe(this BinaryWriter writer, Single value) => writer.WriteBe(BitConverter.SingleToUInt32Bits(value), 4);

        public static void WriteBe(this BinaryWriter writer, Double value) => writer.WriteBe(BitConverter.DoubleToUInt64Bits(value), 8);
    }
}
