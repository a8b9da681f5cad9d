/*
 * Reads and writes property lists as string-keyed dictionaries, in either the binary v0 form or
 * XML. Parse looks at the first six bytes and hands the stream to ParseBinary or ParseXml, and
 * each of those rewinds to the start on its own. The parser sets Type on the result so that Write
 * can later choose the same format again. Binary reading walks the trailer and the offset table
 * and passes every object to PListBinaryCodec, while XML reading and writing pass element handling
 * to PListXmlCodec. WriteBinary builds its object table breadth-first as the codec finds children,
 * then appends the offset table and the trailer that ParseBinary expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Galdezo.Common;

namespace Galdezo.PList
{
    /// <summary>
    /// Root dictionary of a property list, holding primitives, byte arrays, dates, lists and nested
    /// dictionaries as values, as the codecs produce them.
    /// </summary>
    public class PList : Dictionary<string, object>
    {
        public PList()
        {
        }

        /// <summary>
        /// Used by the binary reader to presize the root dictionary from the element count stored
        /// in the file.
        /// </summary>
        public PList(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// Set by ParseBinary or ParseXml and read by Write to choose the output format; any value
        /// other than Xml or Binary makes Write throw.
        /// </summary>
        public PListType Type { get; set; }

        /// <summary>
        /// Parsing needs seeking because every reader rewinds to offset 0, and the binary reader
        /// also jumps to the trailer and to each object's offset.
        /// </summary>
        private static void CheckStream(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (!stream.CanRead)
            {
                throw new ArgumentException("stream should be readable");
            }

            if (!stream.CanSeek)
            {
                throw new ArgumentException("stream should be seekable");
            }
        }

        /// <summary>
        /// Writing needs only a writable stream; nothing is sought, and output starts at the
        /// stream's current position.
        /// </summary>
        private static void CheckStreamWrite(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (!stream.CanWrite)
            {
                throw new ArgumentException("stream should be writeable");
            }
        }

        #region Read
        /// <summary>
        /// Checks the magic and version bytes, reads the trailer from the end of the stream, loads
        /// the offset table, then decodes the top object and everything reachable from it.
        /// </summary>
        public static PList ParseBinary(Stream stream)
        {
            CheckStream(stream);
            // Rewinds so that the header check still works after Parse has already read the first
            // six bytes.
            stream.Seek(0, SeekOrigin.Begin);
            //http://opensource.apple.com/source/CF/CF-550/CFBinaryPList.c
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                if (!reader.ReadBytes(6).SequenceEqual(new byte[] { 0x62, (byte)'p', (byte)'l', (byte)'i', (byte)'s', (byte)'t' }))
                {
                    throw new Exception("BinaryHeaderMagicError");
                }

                if (!reader.ReadBytes(2).SequenceEqual(new byte[] { (byte)'0', (byte)'0' }))
                {
                    throw new Exception("BinaryHeaderVersionError:0"); //only read binary v0
                }

                // The trailer is 32 bytes, and skipping its first 6 leaves 26: offset width,
                // reference width, then object count, top object and table offset as three 8-byte
                // fields, which is exactly what WriteBinary writes last.
                stream.Seek(-26, SeekOrigin.End); //0x20-6
                byte sizeOfOffsetInt = reader.ReadByte();
                byte sizeOfObjectRef = reader.ReadByte();
                UInt64 numOfObjects = reader.ReadBeUInt64();
                UInt64 topObject = reader.ReadBeUInt64();
                UInt64 offsetTableOffset = reader.ReadBeUInt64();
                // The same 32768 limit is enforced by WriteBinary when writing.
                if (numOfObjects > 32768) return null; //somewhat arbitrary limit

                UInt64[] offsetTable = new UInt64[numOfObjects];
                // Each entry is sizeOfOffsetInt bytes wide and holds the absolute stream position
                // of one object, indexed by object number.
                stream.Seek((long)offsetTableOffset, SeekOrigin.Begin);
                for (ulong i = 0; i < numOfObjects; i++)
                {
                    offsetTable[i] = reader.ReadBeUInt(sizeOfOffsetInt);
                }

                // The root flag makes the codec build the top dictionary as a PList, while nested
                // dictionaries stay plain Dictionary instances.
                PList result = PListBinaryCodec.ReadValue(reader, (int)topObject, offsetTable, sizeOfObjectRef, true) as PList;
                result.Type = PListType.Binary;
                return result;
            }
        }

        /// <summary>
        /// Requires a non-empty plist root element whose first child element is dict and returns
        /// null otherwise; any exception raised while reading is wrapped in a generic Exception
        /// that keeps the original as its inner exception.
        /// </summary>
        public static PList ParseXml(Stream stream)
        {
            CheckStream(stream);
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // Ignore is needed because the default setting would reject the DOCTYPE line that
                // WriteXml writes.
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;
                settings.IgnoreProcessingInstructions = true;
                stream.Seek(0, SeekOrigin.Begin);
                using (XmlReader xml = XmlReader.Create(stream, settings))
                {
                    // Skips the XML declaration and the DOCTYPE so that the reader lands on the
                    // root element.
                    xml.MoveToContent();
                    if (xml.NodeType != XmlNodeType.Element || xml.Name != "plist" || xml.IsEmptyElement)
                    {
                        return null;
                    }

                    // Consuming the start tag leaves the reader on the first child node, since
                    // whitespace is ignored, and the check below requires that child to be dict.
                    xml.ReadStartElement("plist");
                    xml.MoveToElement();
                    if (xml.NodeType != XmlNodeType.Element || xml.Name != "dict")
                    {
                        return null;
                    }

                    // Passes true as the root flag, where ParseXmlFragment passes false.
                    PList result = (PListXmlCodec.ParseXmlRaw(xml, true)) as PList;
                    result.Type = PListType.Xml;
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't parse XML", ex);
            }
        }

        /// <summary>
        /// returns PListArray if array, PList if dict, object if primitive
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static object ParseXmlFragment(string data)
        {
            // Wraps the string in a reader that is disposed after parsing and defers to the
            // TextReader overload.
            using (StringReader sr = new StringReader(data))
            {
                return ParseXmlFragment(sr);
            }
        }

        /// <summary>
        /// returns PListArray if array, PList if dict, object if primitive
        /// </summary>
        /// <param name="textReader"></param>
        /// <returns></returns>
        public static object ParseXmlFragment(TextReader textReader)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            // Fragment conformance lets the input be a bare value, such as a single dict, array or
            // string element, without a plist wrapper or an XML declaration.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            // CloseInput defaults to false, so the caller's TextReader is left open when this
            // XmlReader is disposed.
            using (XmlReader xml = XmlReader.Create(textReader, settings))
            {
                xml.MoveToContent();
                return PListXmlCodec.ParseXmlRaw(xml, false);
            }
        }

        /// <summary>
        /// Both parsers rewind on their own, so the bytes read here to pick the format are not
        /// lost.
        /// </summary>
        public static PList Parse(Stream stream)
        {
            CheckStream(stream);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] header = new byte[6];
            // Read may return fewer than six bytes; the unfilled positions stay zero and never
            // match the binary magic, so a very short stream goes to ParseXml.
            stream.Read(header, 0, 6);
            if (header[0] == 0x62 && header[1] == (byte)'p' && header[2] == (byte)'l' && header[3] == (byte)'i' && header[4] == (byte)'s' && header[5] == (byte)'t')
            {
                //binary
                return ParseBinary(stream);
            }
            else
            {
                //xml
                return ParseXml(stream);
            }
        }
        #endregion Read

        #region Write

        /// <summary>
        /// Instance forms pass this to the static overloads of the same name.
        /// </summary>
        public bool Write(Stream stream)
        {
            return Write(this, stream);
        }

        public bool WriteXml(Stream stream)
        {
            return WriteXml(this, stream);
        }

        public bool WriteBinary(Stream stream)
        {
            return WriteBinary(this, stream);
        }

        #endregion

        #region Write static methods

        /// <summary>
        /// Writes in the format recorded in Type, so a parsed list goes back out in the format it
        /// came from.
        /// </summary>
        public static bool Write(PList plist, Stream stream)
        {
            switch (plist.Type)
            {
                case PListType.Xml:
                    return WriteXml(plist, stream);
                case PListType.Binary:
                    return WriteBinary(plist, stream);
                default:
                    throw new NotSupportedException("PList type not supported.");
            }
        }

        /// <summary>
        /// Emits the XML declaration, the plist DOCTYPE and a version 1.0 plist element around
        /// whatever PListXmlCodec writes for the dictionary; it returns true and lets writer
        /// exceptions propagate.
        /// </summary>
        public static bool WriteXml(PList plist, Stream stream)
        {
            CheckStreamWrite(stream);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(false); //do not write BOM
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.Indent = true;
            settings.IndentChars = "\t";
            // XmlWriter.Create leaves the caller's stream open by default, so disposing the writer
            // only flushes and releases the writer.
            using (XmlWriter xml = XmlWriter.Create(stream, settings))
            {
                xml.WriteStartDocument();
                xml.WriteDocType("plist", "-//Apple Computer//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
                xml.WriteStartElement("plist");
                xml.WriteAttributeString("version", "1.0");
                PListXmlCodec.WriteXmlRaw(xml, plist);
                xml.WriteEndElement(); //</plist>
                xml.WriteEndDocument();
                xml.Close();
            }
            return true;
        }

        /// <summary>
        /// Writes the header, then each object in table order, then the offset table and a 32-byte
        /// trailer, in the layout ParseBinary reads.
        /// </summary>
        public static bool WriteBinary(PList plist, Stream stream)
        {
            CheckStreamWrite(stream);
            using (BinaryWriter binaryWriter = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                //write header
                binaryWriter.Write(new byte[] { 0x62, (byte)'p', (byte)'l', (byte)'i', (byte)'s', (byte)'t' });
                binaryWriter.Write(new byte[] { (byte)'0', (byte)'0' });
                //write objects and build offset table
                List<object> objRefTable = new List<object>();
                // The root takes index 0, which is why the trailer's top-object field is written
                // as 0.
                objRefTable.Add(plist);
                List<long> offsetTable = new List<long>();
                // The table grows while this loop runs: WriteValue appends each new child of a
                // list or dictionary, and the bound is read again on every pass, so objects are
                // written breadth-first until no new ones appear. Because AddToBinaryObjRefList
                // reuses an existing index, a container that contains itself is written once
                // rather than looping.
                for (int i = 0; i < objRefTable.Count; i++)
                {
                    // Offsets are raw stream positions, so they equal file offsets only when
                    // writing starts at position 0.
                    offsetTable.Add(stream.Position);
                    PListBinaryCodec.WriteValue(binaryWriter, objRefTable[i], i, objRefTable);
                }

                //Write Offset table
                if (objRefTable.Count > 32768)
                {
                    throw new ArgumentException("PList too big, cannot write");
                }

                long offsetTableOffset = stream.Position;
                // The table offset is larger than every object offset, so a width that fits it
                // fits all entries; a table starting at 300 gives 2-byte entries, and one at 70000
                // gives 4-byte entries.
                int sizeOfOffset = offsetTableOffset <= 0xFF ? 1 : offsetTableOffset <= 0xFFFF ? 2 : 4;
                for (int i = 0; i < offsetTable.Count; i++)
                {
                    binaryWriter.WriteBe((UInt64)offsetTable[i], sizeOfOffset);
                }

                //Write Trailer with binary plist v0 format information for offsets
                binaryWriter.Write(new byte[5]); //unused sort version and padding
                binaryWriter.Write((byte)0); //sorted by string
                binaryWriter.Write((byte)sizeOfOffset);
                // Matches the UInt16 references that WriteValue writes for every list element, key
                // and value.
                binaryWriter.Write((byte)2); //objects reference always 2, probably size of object pointer
                binaryWriter.WriteBe((UInt64)offsetTable.Count);
                binaryWriter.WriteBe((UInt64)0);
                binaryWriter.WriteBe((UInt64)offsetTableOffset);
            }
            return true;
        }
        #endregion Write static methods
    }
}
