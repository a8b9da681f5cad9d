/*
 * Encodes and decodes single binary property list objects, each of which begins with a marker byte
 * whose high nibble is the type and whose low nibble is a size or a count. Reading follows object
 * numbers through the offset table built by PList.ParseBinary, seeks to each object and recurses
 * into array and dictionary references, while a path set catches cycles. Writing emits one object
 * per WriteValue call; for containers it appends unseen children to the shared object table that
 * PList.WriteBinary keeps iterating, and it writes their table indices as 2-byte references.
 * Counts of 15 or more use the same extended integer form on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Galdezo.Common;
using Galdezo.PList;

internal static class PListBinaryCodec
{
    #region Read static methods
    /// <summary>
    /// Binary dates are double seconds counted from this UTC instant, in both ReadObject and
    /// WriteValue.
    /// </summary>
    private static readonly DateTime CfAbsoluteTimeIntervalSince1970 = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static long Skip(this BinaryReader reader, long count, SeekOrigin origin)
    {
        return reader.BaseStream.Seek(count, origin);
    }

    private static long GetPosByte(this BinaryReader reader)
    {
        return reader.BaseStream.Position;
    }

    /// <summary>
    /// Splits a marker byte into type and count; for example 0x5A gives type 5 and count 10.
    /// </summary>
    private static void ReadByteCount(this BinaryReader reader, out byte type, out byte count)
    {
        byte cb = reader.ReadByte();
        type = (byte)((cb & 0xF0) >> 4); //4MSB
        count = (byte)(cb & 0x0F);       //4LSB 
    }

    /// <summary>
    /// Reads count number of additional bytes to get the count of the objects.
    /// Currently we just skip the byte used to indicate the type of the number.
    /// </summary>
    private static long ReadCount(this BinaryReader reader, int count)
    {
        // A low nibble of 0xF means the real count follows as an integer object: a marker with
        // type 1 and exponent n, then 2^n bytes, so 0x11 is followed by 2 count bytes.
        if (count == 0x0F) //this number has been more than 2^3
        {
            byte intByte = reader.ReadByte();
            byte intType = (byte)((intByte & 0xF0) >> 4);
            int intCount = (intByte & 0x0F);
            if (intType != 0x1) return 0; //should be a number, every other point should be in the count then. this prevents infinite recursion.
            int intByteCount = (int)Math.Pow(2, intCount);
            return reader.ReadBeInt(intByteCount);
        }
        return count;
    }

    /// <summary>
    /// Rejects negative counts and counts whose elements could not fit in the bytes left in the
    /// stream; with 100 bytes remaining and 2-byte elements, 50 passes and 51 throws. An element
    /// size of 0 is treated as 1, and the result is narrowed to int for buffer and collection
    /// sizes.
    /// </summary>
    private static int CheckCount(BinaryReader reader, long count, long elementSize)
    {
        long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
        if (count < 0 || count > remaining / Math.Max(elementSize, 1L))
        {
            throw new InvalidDataException("Invalid object count in binary plist.");
        }
        return (int)count;
    }

    /// <summary>
    /// Entry point that starts each top-level read with an empty path, so cycle detection applies
    /// per call.
    /// </summary>
    internal static object ReadValue(BinaryReader reader, int refnum, UInt64[] offsetTable, byte objRef, bool root = false)
    {
        return ReadObject(reader, refnum, offsetTable, objRef, root, new HashSet<int>());
    }

    /// <summary>
    /// Path holds the object numbers of the arrays and dictionaries currently open on the recursion
    /// stack. Each is added before its children are read and removed afterwards, so an object
    /// shared by two siblings is read twice without error, while a container reached again from
    /// inside itself throws. Every call seeks to its own offset, so callers must restore their
    /// position afterwards, as the array and dictionary cases do.
    /// </summary>
    private static object ReadObject(BinaryReader reader, int refnum, UInt64[] offsetTable, byte objRef, bool root, HashSet<int> path)
    {
        if (refnum < 0 || refnum >= offsetTable.Length)
        {
            throw new InvalidDataException("Invalid object reference in binary plist.");
        }
        if (path.Contains(refnum))
        {
            throw new InvalidDataException("Circular object reference in binary plist.");
        }
        reader.Skip((long)offsetTable[refnum], SeekOrigin.Begin); //make sure we start on the correct byte to read this reference.
        byte byteType, byteCount;
        reader.ReadByteCount(out byteType, out byteCount);
        switch (byteType)
        {
            // Type 0 holds null, false (0x8) and true (0x9); the other listed nibbles return null,
            // and unlisted ones break out to the final null.
            case 0x0:
                if (byteCount == 0x0) return null;
                if (byteCount == 0x8) return false;
                if (byteCount == 0x9) return true;
                if (byteCount == 0xC) return null;
                if (byteCount == 0xD) return null;
                if (byteCount == 0xE) return null;
                if (byteCount == 0xF) return null;

                break;
            // Integers take 2^n bytes for low nibble n: 1, 2 and 4 bytes come back as unsigned
            // byte, UInt16 and UInt32, 8 bytes as signed Int64, and wider ones as BigInteger.
            case 0x1:
                switch (byteCount)
                {
                    case 0x0: return reader.ReadByte();
                    case 0x1: return reader.ReadBeUInt16();
                    case 0x2: return reader.ReadBeUInt32();
                    case 0x3: return reader.ReadBeInt64();
                    default:
                        // Reversing turns the stored order into the little-endian two's-complement
                        // order that the BigInteger constructor takes; low nibble 4 reads 16
                        // bytes.
                        byte[] bytes = reader.ReadBytes((int)Math.Pow(2, byteCount));
                        Array.Reverse(bytes);
                        return new System.Numerics.BigInteger(bytes);
                }
                break;
            // Reals are 4 or 8 bytes; any other size breaks out to null.
            case 0x2:
                if (byteCount == 0x2) return reader.ReadBeSingle();
                if (byteCount == 0x3) return reader.ReadBeDouble();
                break;
            case 0x3: //Apple Date https://developer.apple.com/library/mac/documentation/CoreFoundation/Conceptual/CFDesignConcepts/Articles/tollFreeBridgedTypes.html
                if (byteCount != 0x3) return null;
                // The result keeps the Utc kind of the epoch field.
                return CfAbsoluteTimeIntervalSince1970.AddSeconds(reader.ReadBeDouble());
            case 0x4: //primitive Data (8 bit bytes)
                // Data, ASCII and UTF-16 lengths go through ReadCount and are bounded by
                // CheckCount before any buffer is allocated.
                return reader.ReadBytes(CheckCount(reader, reader.ReadCount(byteCount), 1));
            case 0x5: //primitive ASCII string
                return Encoding.ASCII.GetString(reader.ReadBytes(CheckCount(reader, reader.ReadCount(byteCount), 1)));
            case 0x6: //primitive string (16bits per char, UTF-16BE)
                // The count is in 2-byte code units, so CheckCount uses element size 2 and the
                // byte length is doubled; a count of 3 reads 6 bytes.
                return Encoding.BigEndianUnicode.GetString(reader.ReadBytes(CheckCount(reader, reader.ReadCount(byteCount), 2) * 2));
            case 0x7: return null;
            case 0x8: //UID (e.g. keyed archives)
                // The low nibble holds one less than the byte length, so marker 0x87 reads 8
                // bytes, the form that WriteValue emits.
                return new PListUID(reader.ReadBeInt(byteCount + 1));
            case 0xA: //primitive array (object refs)
                // Each element is an object number objRef bytes wide, so CheckCount bounds the
                // count by that width.
                long arrCountA = CheckCount(reader, reader.ReadCount(byteCount), objRef);
                List<object> refsA = new List<object>((int)arrCountA);
                long offsetA = reader.GetPosByte();
                path.Add(refnum);
                for (int i = 0; i < arrCountA; i++)
                {
                    int refA = (int)reader.ReadBeUInt(objRef);
                    refsA.Add(ReadObject(reader, refA, offsetTable, objRef, false, path));
                    // Reading a child moves the stream to that child's offset, so the position is
                    // reset to the next reference slot; with offsetA 100 and objRef 2, the second
                    // reference is read from 102.
                    reader.Skip(offsetA + (i + 1) * objRef, SeekOrigin.Begin); //read the next object from table
                }
                path.Remove(refnum);
                return refsA;
            case 0xB: return null;
            case 0xC: return null;
            case 0xD: //dict (object refs for key and objects)
                {
                    // A dictionary stores all key references and then all value references, so
                    // each pair takes 2 * objRef bytes.
                    long numVal = CheckCount(reader, reader.ReadCount(byteCount), 2L * objRef);
                    // Only the root becomes a PList; nested dictionaries are plain Dictionary
                    // instances, presized from the count.
                    Dictionary<string, object> dict = root ? new PList((int)numVal) : new Dictionary<string, object>((int)numVal);
                    long offsetD = reader.GetPosByte();
                    path.Add(refnum);
                    for (int i = 0; i < numVal; i++)
                    {
                        int refKey = (int)reader.ReadBeUInt(objRef);
                        string key = ReadObject(reader, refKey, offsetTable, objRef, false, path) as string;
                        // A key that is not a string, or is empty, drops the whole pair, and its
                        // value is never read.
                        if (!string.IsNullOrEmpty(key))
                        {
                            // Key i sits at offsetD + i * objRef and its value at offsetD +
                            // (numVal + i) * objRef; with numVal 3, objRef 1 and offsetD 50, key 1
                            // is at 51 and its value at 54.
                            reader.Skip(offsetD + (numVal + i) * objRef, SeekOrigin.Begin); //read the "value" reference for this object
                            int refVal = (int)reader.ReadBeUInt(objRef);
                            // Dictionary.Add throws on a repeated key, so duplicate keys in the
                            // data end the read.
                            dict.Add(key, ReadObject(reader, refVal, offsetTable, objRef, false, path));
                        }
                        reader.Skip(offsetD + (i + 1) * objRef, SeekOrigin.Begin); //read the "key" reference for the next object
                    }
                    path.Remove(refnum);
                    return dict;
                }
        }

        // Reached by unknown type nibbles and by unlisted low nibbles of types 0 and 2.
        return null;
    }
    #endregion Read static methods

    #region Write

    /// <summary>
    /// Returns the existing index when an Equals match is already in the table, so equal strings
    /// and numbers share one object, and a container that appears twice, or inside itself, is
    /// stored once. The search is linear, so each call costs time in proportion to the table size.
    /// </summary>
    private static int AddToBinaryObjRefList(List<object> objRefTable, object element)
    {
        int index = objRefTable.IndexOf(element);
        if (index != -1)
        {
            return index; //element already in list
        }

        objRefTable.Add(element);
        return objRefTable.Count - 1;
    }

    /// <summary>
    /// Only the low 4 bits of count survive the packing, which is why WriteCount handles larger
    /// counts separately.
    /// </summary>
    private static void WriteByteCount(this BinaryWriter writer, byte type, byte count)
    {
        writer.Write((byte)(((type << 4) & 0xF0) | (count & 0x0F)));
    }

    /// <summary>
    /// Used as control to determine if more bytes have to be used to write the actual size.
    /// </summary>
    private static void WriteCount(this BinaryWriter writer, byte type, UInt64 count)
    {
        // Counts below 15 fit in the marker's low nibble; 15 itself already needs the extended
        // form because ReadCount treats 0xF as the escape.
        if (count < 0x0F)
        {
            writer.WriteByteCount(type, (byte)count);
            return;
        }
        writer.WriteByteCount(type, 0xF);
        // The extended count is written as the smallest integer object that holds it; for 300 the
        // output is the type marker with nibble 0xF, then 0x11 and 2 bytes, which ReadCount
        // decodes back.
        if ((count & 0xFFFFFFFFFFFFFF00) == 0)
        {
            writer.WriteByteCount(0x1, 0x0);
            writer.Write((byte)count);
        }
        else if ((count & 0xFFFFFFFFFFFF0000) == 0)
        {
            writer.WriteByteCount(0x1, 0x1);
            writer.WriteBe((UInt16)count);
        }
        else if ((count & 0xFFFFFFFF00000000) == 0)
        {
            writer.WriteByteCount(0x1, 0x2);
            writer.WriteBe((UInt32)count);
        }
        else
        {
            writer.WriteByteCount(0x1, 0x3);
            writer.WriteBe(count);
        }
    }

    /// <summary>
    /// Writes the rest of the stream depending on its type
    /// </summary>
    internal static void WriteValue(BinaryWriter writer, object value, int refnum, List<object> objRefTable)
    {
        // The type checks run in order and each primitive returns after it is written; only lists
        // and dictionaries reach the end, where their children are appended to objRefTable to be
        // written later.
        if (value == null) //object is null
        {
            writer.WriteByteCount(0x0, 0x0);
            return;
        }

        if (value is bool) //bool object
        {
            bool data = (bool)value;
            writer.WriteByteCount(0x0, (byte)(data ? 0x9 : 0x8));
            return;
        }

        if (value is byte) //byte object
        {
            byte data = (byte)value;
            writer.WriteByteCount(0x1, 0x0);
            writer.Write(data);
            return;
        }

        if (value is char) //char object
        {
            char data = (char)value;
            if (data < 0)
            {
                writer.WriteByteCount(0x1, 0x3);
                writer.WriteBe((Int64)data);
            }
            else
            {
                // Chars go out as 2-byte integers and so read back as UInt16.
                writer.WriteByteCount(0x1, 0x1);
                writer.WriteBe((UInt16)data);
            }
            return;
        }

        if (value is UInt16) //unsigned short object
        {
            UInt16 data = (UInt16)value;
            writer.WriteByteCount(0x1, 0x1);
            writer.WriteBe(data);
            return;
        }

        if (value is Int16) //signed short object
        {
            Int16 data = (Int16)value;
            // Negative values are widened to 8 bytes because the reader returns 1-, 2- and 4-byte
            // integers as unsigned types, and only the 8-byte form comes back signed.
            if (data < 0)
            {
                writer.WriteByteCount(0x1, 0x3);
                writer.WriteBe((Int64)data);
            }
            else
            {
                writer.WriteByteCount(0x1, 0x1);
                writer.WriteBe(data);
            }
            return;
        }

        if (value is UInt32) //unsigned integer object
        {
            UInt32 data = (UInt32)value;
            writer.WriteByteCount(0x1, 0x2);
            writer.WriteBe(data);
            return;
        }

        if (value is Int32) //signed integer object
        {
            Int32 data = (Int32)value;
            // Same sign rule as for Int16.
            if (data < 0)
            {
                writer.WriteByteCount(0x1, 0x3);
                writer.WriteBe((Int64)data);
            }
            else
            {
                writer.WriteByteCount(0x1, 0x2);
                writer.WriteBe(data);
            }
            return;
        }

        if (value is UInt64) //unsigned long object
        {
            UInt64 data = (UInt64)value;
            // A value above Int64.MaxValue would read back negative as an 8-byte integer, so it is
            // written as 16 bytes: the BitConverter bytes fill the first half, reversal moves
            // eight zero bytes to the front, and the reader's BigInteger stays positive.
            if ((long)data < 0)
            {
                byte[] convToBytes = new byte[16];
                Buffer.BlockCopy(BitConverter.GetBytes(data), 0, convToBytes, 0, 8);
                Array.Reverse(convToBytes);
                writer.WriteByteCount(0x1, 0x4);
                writer.Write(convToBytes);
            }
            else
            {
                writer.WriteByteCount(0x1, 0x3);
                writer.WriteBe((Int64)data);
            }
            return;
        }

        if (value is Int64) //signed long object
        {
            Int64 data = (Int64)value;
            writer.WriteByteCount(0x1, 0x3);
            writer.WriteBe(data);
            return;
        }

        if (value is System.Numerics.BigInteger) //signed BigInteger object
        {
            System.Numerics.BigInteger data = (System.Numerics.BigInteger)value;
            // ToByteArray gives minimal little-endian two's-complement bytes; the length is padded
            // up to a power of two so that the low nibble can state its base-2 logarithm.
            byte[] bytes = data.ToByteArray();

            //find next power of 2
            double l = Math.Log(bytes.Length) / Math.Log(2);
            // When negExpand is set, the padding bytes are filled with 0xFF instead of being left
            // at 0.
            bool negExpand = bytes[bytes.Length - 1] != 0;
            // For example, 3 bytes give l of about 1.58 and are padded to 4 bytes with nibble 2,
            // while 16 bytes give l = 4 and stay as they are; with negExpand set, lengths up to 4
            // are taken to 8 bytes with nibble 3 instead.
            if (l <= 2 && negExpand) l = 2.5; //edge-case where positive number ended up negative
            if (l != (int)l) //next power of two
            {
                l = Math.Ceiling(l);
                byte[] expand = new byte[(int)Math.Pow(2, l)];
                Buffer.BlockCopy(bytes, 0, expand, 0, bytes.Length);
                if (negExpand)
                    for (int i = bytes.Length; i < expand.Length; i++)
                        expand[i] = 0xFF;
                bytes = expand;
            }
            Array.Reverse(bytes); //convert to big endian
            // After padding, l is a whole number, so the cast gives the exponent.
            writer.WriteByteCount(0x1, (byte)l);
            writer.Write(bytes);
            return;
        }

        if (value is float) //float object
        {
            float data = (float)value;
            writer.WriteByteCount(0x2, 0x2);
            writer.WriteBe(data);
            return;
        }

        if (value is double) //double object
        {
            double data = (double)value;
            writer.WriteByteCount(0x2, 0x3);
            writer.WriteBe(data);
            return;
        }

        if (value is DateTime) //Apple Date type
        {
            DateTime time = (DateTime)value;
            writer.WriteByteCount(0x3, 0x3);
            // The subtraction ignores DateTime.Kind, so the value is measured as if it used the
            // epoch's UTC clock.
            writer.WriteBe((time - CfAbsoluteTimeIntervalSince1970).TotalSeconds); //This can lose precision
            return;
        }

        if (value is byte[]) //byte[] array
        {
            byte[] data = (byte[])value;
            writer.WriteCount(0x4, (UInt64)data.Length);
            writer.Write(data);
            return;
        }

        if (value is string) //string
        {
            string data = (string)value;
            // Equal UTF-8 byte and char counts mean every char is below 0x80, so the one-byte
            // ASCII form is exact. Otherwise the count is in UTF-16 code units: "é" has length 1
            // but 2 UTF-8 bytes, so it goes out as type 6 with count 1 and 2 bytes.
            if (Encoding.UTF8.GetByteCount(data) == data.Length) //this will write only the ascii encoded string.
            {
                writer.WriteCount(0x5, (UInt64)data.Length);
                writer.Write(Encoding.ASCII.GetBytes(data)); //We don't really neet to convert it
            }
            else
            {
                writer.WriteCount(0x6, (UInt64)data.Length);
                writer.Write(Encoding.BigEndianUnicode.GetBytes(data));
            }
            return;
        }

        if (value is PListUID)
        {
            PListUID data = (PListUID)value;
            // Writes marker 0x87, which tells the reader to take 8 bytes, followed by the 8-byte
            // value.
            writer.WriteCount(0x8, 0x7);
            writer.WriteBe(data.Value);
            return;
        }

        if (value is Uri) //not default but Uri class is used in PList, probably parsed by framework.
        {
            Uri data = (Uri)value;
            byte[] arr = Encoding.UTF8.GetBytes(data.ToString());
            writer.WriteCount((byte)(data.IsAbsoluteUri ? 0xD : 0xC), (UInt64)arr.Length);
            writer.Write(arr);
            return;
        }

        // Elements are not written here: each gets its table index as a 2-byte reference, and new
        // ones are appended for PList.WriteBinary to write later, matching the reference width of
        // 2 in the trailer.
        if (value is IList<object>) //array -- PListArray type
        {
            IList<object> data = (IList<object>)value;
            writer.WriteCount(0xA, (UInt64)data.Count);
            foreach (object element in data)
            {
                writer.WriteBe((UInt16)AddToBinaryObjRefList(objRefTable, element));
            }
        }
        else if (value is IDictionary<string, object>) //dictionary (map) -- PList type
        {
            // All key references come first, then all value references, in the layout ReadObject
            // expects; the pairs stay aligned as long as both passes enumerate the dictionary in
            // the same order.
            IDictionary<string, object> data = (IDictionary<string, object>)value;
            writer.WriteCount(0xD, (UInt64)data.Count);
            foreach (KeyValuePair<string, Object> element in data)
            {
                writer.WriteBe((UInt16)AddToBinaryObjRefList(objRefTable, element.Key));
            }

            foreach (KeyValuePair<string, Object> element in data)
            {
                writer.WriteBe((UInt16)AddToBinaryObjRefList(objRefTable, element.Value));
            }
        }
        else
        {
            throw new ArgumentException("unsupported type in PList:" + value.GetType().Name + ".");
        }
    }

    #endregion Write static methods
}
