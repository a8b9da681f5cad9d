/*
 * Loads an icon image from a path by trying sources in a fixed order: readers chosen by file
 * extension (.ico, .icns, .car, and on Windows .exe or .dll resources), a plain ImageSharp load, a
 * header sniff for ICO content, and finally a native lookup on Windows or macOS. Each source
 * yields a list of IconEntry candidates, and the first stage that returns a non-null list ends the
 * search. Extract keeps the candidate that IconEntry.CompareTo ranks highest (colour depth, then
 * size, then scale) and returns it reduced to its logical size. IcnsReader walks the ICNS block
 * list, while IcoReader parses the ICO directory and either loads embedded PNGs or rebuilds a BMP
 * file around each bitmap with its AND mask turned into alpha.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Logger;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Galdezo.Agent.Shared
{
    public static class IconExtractor
    {
        private static Image Resize(Image img, int width, int height)
        {
            // Taking the larger factor makes the image cover the whole target box, and centring it
            // crops the overflow; for example 100x50 into 32x32 gives factor 0.64, a 64x32
            // destination at X = -16, so 16 pixels are cut from each side.
            double factor = Math.Max((double) width / img.Width, (double) height / img.Height);

            Rectangle srcRect = new Rectangle(0, 0, img.Width, img.Height);
            Rectangle dstRect = new Rectangle(0, 0, (int) Math.Round(img.Width * factor), (int) Math.Round(img.Height * factor));

            dstRect.X = (width - dstRect.Width) / 2;
            dstRect.Y = (height - dstRect.Height) / 2;

            return img.Clone(x => x.Resize(width, height, KnownResamplers.Bicubic, srcRect, dstRect, false));
        }

        /// <summary>
        /// Attempt to extract an icon from the given path (Either *.ico or *.exe wrapped .ico)
        /// </summary>
        /// <param name="path">Path to attempt to load icon from</param>
        /// <param name="filename">Filename of object (Used to determine type in some cases)</param>
        /// <returns>Image in some format, or null</returns>
        public static Image? Extract(string path, string? filename = null)
        {
            // Get icon path and associated ID
            int lastComma = path.LastIndexOf(',');
            // A trailing ",N" is read as a resource id and stripped from the path, so "lib.dll,4"
            // gives path "lib.dll" and id 4; a missing comma or a non-numeric tail leaves the path
            // as is with id -1.
            int id;
            if (lastComma != -1 && int.TryParse(path.Substring(lastComma + 1), out id))
            {
                path = path.Substring(0, lastComma);
            }
            else
            {
                id = -1;
            }
            if (filename == null)
            {
                // The file name defaults from the stripped path and drives every extension test
                // below.
                filename = Path.GetFileName(path);
            }
            // Each stage runs only while data is still null, so the first source that produces a
            // list wins and later ones are skipped.
            List<IconEntry>? data = null;
            // Known attempts to read icon data
            if (data == null && (filename?.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) == true))
            {
                data = IcoReader.ReadIcoFile(path);
            }
            if (data == null && (filename?.EndsWith(".icns", StringComparison.OrdinalIgnoreCase) == true))
            {
                data = IcnsReader.ReadIcnsFile(path);
            }
            if (data == null && (filename?.EndsWith(".car", StringComparison.OrdinalIgnoreCase) == true))
            {
                data = IconDirectoryReader.ReadIconDirectory(path);
            }
            if (data == null && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (filename?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true || filename?.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == true)
                {
                    // Any id that is not positive, including the -1 used when no suffix was given,
                    // is passed as 0.
                    data = IconResourceReader.GetIconAt(path, id > 0 ? id : 0);
                }
            }
            // If still failure, try to use .NET suite to load as-is
            if (data == null)
            {
                // Decode failures are swallowed so the later fallbacks still get a chance.
                try
                {
                    Image img = Image.Load(path);
                    if (img != null)
                    {
                        data = new List<IconEntry>() { new IconEntry(img, img.PixelType.BitsPerPixel) };
                    }
                }
                catch
                {
                }
            }
            // Try to read icon data as ICO
            if (data == null && (filename?.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) != true))
            {
                // The 2097152-byte (2 MiB) cap avoids sniffing large files; File.Open is not
                // guarded here, so an unreadable path throws out of Extract at this point.
                using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // First two bytes are always zero (reserved), next two should be 1 if .ico
                    if (fs.Length < 2097152 && fs.ReadByte() == 0 && fs.ReadByte() == 0 && fs.ReadByte() == 1 && fs.ReadByte() == 0)
                    {
                        // The stream is closed first because IcoReader reopens the file by path
                        // and reads it whole.
                        fs.Close();
                        data = IcoReader.ReadIcoFile(path);
                    }
                }
            }
            // Last-ditch effort to try to render natively
            if (data == null)
            {
                // Native rendering is the last stage; platforms other than Windows and macOS get
                // no bytes here, and any failure is swallowed so Extract returns null instead.
                try
                {
                    byte[]? imgdata;
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        imgdata = IconNative.LoadIcon(path);
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        imgdata = MacIconLookup.GetDefaultIconBytes(path);
                    }
                    else
                    {
                        imgdata= null;
                    }
                    if (imgdata != null)
                    {
                        Image img = Image.Load(imgdata);
                        if (img != null)
                        {
                            data = new List<IconEntry>() { new IconEntry(img, img.PixelType.BitsPerPixel) };
                        }
                    }
                }
                catch
                {
                }
            }
            if (data == null)
            {
                return null;
            }
            // Select the highest quality icon data
            IconEntry? ret = null;
            // Keeps the maximum under CompareTo; because only a strictly greater entry replaces
            // the current one, ties keep the earlier entry.
            foreach (IconEntry img in data)
            {
                if (ret == null || img.CompareTo(ret) > 0)
                {
                    ret = img;
                }
            }
            return ret?.ScaledImage;
        }

        /// <summary>
        /// A single image of an icon, with its color depth and pixel scale
        /// </summary>
        internal sealed class IconEntry : IComparable
        {
            /// <summary>
            /// Scale is the pixel density of the stored image: with scale 2 the image has twice the
            /// logical width and height, which ScaledWidth and ScaledHeight undo.
            /// </summary>
            private readonly int bitsPerPixel;
            private readonly int scale;
            private readonly Image image;

            internal IconEntry(Image image, int bitsPerPixel, int scale = 1)
            {
                this.image = image;
                this.bitsPerPixel = bitsPerPixel;
                this.scale = scale;
            }

            internal int ScaledHeight
            {
                get
                {
                    // Integer division, so a 1024x1024 image with scale 2 reports 512, and odd
                    // sizes round down.
                    return image.Height / scale;
                }
            }

            internal int ScaledWidth
            {
                get
                {
                    return image.Width / scale;
                }
            }

            internal int BitsPerPixel
            {
                get
                {
                    return bitsPerPixel;
                }
            }

            internal int Scale
            {
                get
                {
                    return scale;
                }
            }

            internal Image Image
            {
                get
                {
                    return image;
                }
            }

            internal Image ScaledImage
            {
                get
                {
                    // At scale 1 the stored image itself is returned; any other scale builds a new
                    // resized clone on every access.
                    if (scale == 1)
                    {
                        return image;
                    }
                    return Resize(image, ScaledWidth, ScaledHeight);
                }
            }

            /// <summary>
            /// A null argument ranks below this entry and a non-IconEntry throws. With equal depth
            /// and logical size the higher scale wins, so a scale-2 image beats a scale-1 image of
            /// the same logical size. Otherwise higher depth wins outright, so 32 bpp at 16x16
            /// beats 8 bpp at 256x256; at equal depth, being larger in either dimension wins.
            /// </summary>
            public int CompareTo(object? obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                IconEntry? other = obj as IconEntry;
                if (other == null)
                {
                    throw new ArgumentException(null, nameof(obj));
                }
                if (BitsPerPixel == other.BitsPerPixel && ScaledHeight == other.ScaledHeight && ScaledWidth == other.ScaledWidth)
                {
                    return scale.CompareTo(other.scale);
                }
                if (BitsPerPixel > other.BitsPerPixel || BitsPerPixel == other.BitsPerPixel && (ScaledHeight > other.ScaledHeight || ScaledWidth > other.ScaledWidth))
                {
                    return 1;
                }
                return -1;
            }
        }
    }
}

/// <summary>
/// Reads an .icns resource from a filesystem path
/// </summary>
internal static class IcnsReader
{
    /// <summary>
    /// ICNS integers are big-endian; reversing the bytes before BitConverter gives the right value
    /// on a little-endian host. The count returned by Read is not checked, so a short read leaves
    /// zero bytes in the buffer.
    /// </summary>
    private static int ReadInt(Stream stream)
    {
        byte[] tmp = new byte[4];
        stream.Read(tmp, 0, 4);
        Array.Reverse(tmp);
        return BitConverter.ToInt32(tmp);
    }

    /// <summary>
    /// Blocks of these types are recorded with scale 2, so their logical size is half their pixel
    /// size; every other decoded block gets scale 1.
    /// </summary>
    private static HashSet<string> VALID_PNG = new HashSet<string>()
    {
        "icp4",
        "icp5",
        "icp6",
        "ic07",
        "ic08",
    };

    /// <summary>
    /// Attempt to read the given .icns file
    /// </summary>
    /// <param name="path">Path to .icns file to read</param>
    internal static List<IconExtractor.IconEntry>? ReadIcnsFile(string path)
    {
        List<IconExtractor.IconEntry> ret = new List<IconExtractor.IconEntry>();
        try
        {
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] tmp = new byte[4];
                fs.Read(tmp, 0, 4);
                // Must have the ICNS magic header
                if (tmp[0] != 'i' || tmp[1] != 'c' || tmp[2] != 'n' || tmp[3] != 's')
                {
                    return null;
                }
                // The header length counts the whole file, so a file shorter than it is rejected
                // before any block is read.
                int size = ReadInt(fs);
                // Test length is satisfactory
                if (fs.Length < size)
                {
                    return null;
                }
                // Each block starts with a 4-byte type and a 4-byte length that includes those 8
                // header bytes, which is why the payload size subtracts 8.
                while (fs.Position < size)
                {
                    fs.Read(tmp, 0, 4);
                    string type = System.Text.Encoding.ASCII.GetString(tmp);
                    int blockSize = ReadInt(fs) - 4 - 4;
                    // Blocks whose type does not start with "ic" are skipped without decoding.
                    if (type[0] != 'i' || type[1] != 'c')
                    {
                        fs.Position += blockSize;
                    }
                    else
                    {
                        long start = fs.Position;
                        // The segment bounds the decoder to this block's payload, so it cannot
                        // read into the next block.
                        using (SegmentStream block = new SegmentStream(fs, start, start + blockSize, true))
                        {
                            Image? bm = null;
                            try
                            {
                                bm = Image.Load(block);
                            }
                            catch (Exception ex)
                            {
                                // A block that fails to decode is logged at debug level and
                                // dropped, leaving the rest of the file to be read.
                                LogManager.Write(LogLevel.Debug, "Failed to read ICNS type '" + type + "' @" + path, ex);
                            }
                            if (bm != null)
                            {
                                ret.Add(new IconExtractor.IconEntry(bm, bm.PixelType.BitsPerPixel, VALID_PNG.Contains(type) ? 2 : 1));
                            }
                        }
                        // Reseeking to the block end makes the walk independent of how many bytes
                        // the decoder consumed.
                        fs.Position = start + blockSize;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, "Failed to read icon at path: " + path, ex);
        }
        // Entries decoded before an exception are still returned; null means nothing decoded at
        // all.
        return ret.Count > 0 ? ret : null;
    }
}

/// <summary>
/// Reads a .ico resource from a filesystem path
/// </summary>
internal static class IcoReader
{
    private static uint GetBitmapByteCountPerRow(uint widthInPixels, uint bitCount)
    {
        // Rows of a bitmap are padded to a 4-byte boundary: width 20 at 1 bpp gives (20 + 31) / 32
        // * 4 = 4 bytes, and at 24 bpp gives (480 + 31) / 32 * 4 = 60 bytes.
        return (widthInPixels * bitCount + 31) / 32 * 4;
    }

    internal static List<IconExtractor.IconEntry> ReadIcoEntries(byte[] file)
    {
        List<IconExtractor.IconEntry> ret = new List<IconExtractor.IconEntry>();
        // The icon directory holds two reserved bytes, a 2-byte type and a 2-byte image count at
        // offset 4; 16-byte entries follow from offset 6, with width at +0, height at +1, bit
        // count at +6, data size at +8 and data offset at +12.
        ushort numberOfIconImages = BitConverter.ToUInt16(file, 0 + 0 + 2 + 2);

        for (int num = 0; num < numberOfIconImages; num++)
        {
            int imageSize = BitConverter.ToInt32(file, 6 + (16 * num) + 8);
            int imageOffset = BitConverter.ToInt32(file, 6 + (16 * num) + 12);
            ushort bpp = BitConverter.ToUInt16(file, 6 + (16 * num) + 6);

            using (BinaryWriter binaryWriter = new BinaryWriter(new MemoryStream()))
            {
                // Test if this is a PNG image
                if (
                    file[imageOffset] == 0x89 &&
                    file[imageOffset + 1] == 0x50 &&
                    file[imageOffset + 2] == 0x4E &&
                    file[imageOffset + 3] == 0x47 &&
                    file[imageOffset + 4] == 0x0D &&
                    file[imageOffset + 5] == 0x0A &&
                    file[imageOffset + 6] == 0x1A &&
                    file[imageOffset + 7] == 0x0A
                )
                {
                    // An embedded PNG is decoded straight from its slice of the file, using the
                    // directory's bit count as its depth.
                    using (MemoryStream pngStream = new MemoryStream(file, imageOffset, imageSize))
                    {
                        pngStream.Position = 0;
                        ret.Add(new IconExtractor.IconEntry(Image.Load(pngStream), bpp));
                    }
                }
                else
                {
                    // No it is not

                    // get the size of header we will be written
                    uint bitmapheader_size = BitConverter.ToUInt32(file, imageOffset + 0);
                    if (bitmapheader_size != 40)
                    {
                        // only the BITMAPINFOHEADER format is supported
                        continue;
                    }

                    // convert the icon width
                    uint width = file[6 + 16 * num + 0];
                    // A directory width of 0 means the real width must come from the bitmap
                    // header; otherwise the directory width is written into that header, which
                    // changes the caller's byte array.
                    if (width == 0)
                    {
                        width = BitConverter.ToUInt16(file, imageOffset + 4);
                    }
                    else Array.Copy(BitConverter.GetBytes(width), 0, file, imageOffset + 4, 2);

                    // convert the icon height
                    var height = (uint) file[6 + 16 * num + 1];
                    // The bitmap header's height covers the colour rows plus the mask rows, hence
                    // the halving; writing the single height back makes the decoder read only the
                    // colour rows, so a 32x32 icon's stored 64 becomes 32.
                    if (height == 0)
                    {
                        height = (uint) BitConverter.ToUInt16(file, imageOffset + 8) / 2;
                    }

                    Array.Copy(BitConverter.GetBytes(height), 0, file, imageOffset + 8, 2);

                    // get bits per pixel
                    var file_bpp = BitConverter.ToUInt16(file, imageOffset + 14);

                    // The AND mask is 1 bpp, so its row stride is computed at that depth.
                    var colorbytesPerRow = GetBitmapByteCountPerRow(width, 1);

                    var compression = BitConverter.ToUInt32(file, imageOffset + 16);
                    var depth = BitConverter.ToUInt32(file, imageOffset + 32);

                    var colorTableSize = 0U;

                    // Compressed bitmaps are skipped, since the size and mask arithmetic below
                    // assumes uncompressed rows.
                    if (compression != 0)
                    {
                        continue;
                    }

                    // With no explicit colour count, bitmaps of 8 bpp or less carry a full palette
                    // of 2^bpp four-byte entries, so 4 bpp gives 64 bytes; deeper bitmaps then
                    // have no palette.
                    if (depth == 0)
                    {
                        if (file_bpp <= 8)
                        {
                            colorTableSize = 4U * (uint) Math.Pow(2, file_bpp);
                        }
                    }
                    else
                    {
                        colorTableSize = 4U * depth;
                    }

                    // Header, palette and colour rows together; the AND mask starts right after
                    // them, at imageOffset + bitmapSize. A 32x32 icon at 8 bpp gives 40 + 1024 +
                    // 32 * 32 = 2088 bytes.
                    uint bitmapSize = bitmapheader_size + colorTableSize + (GetBitmapByteCountPerRow(width, file_bpp) * height);

                    // A 14-byte BMP file header is prepended: the "BM" signature, the total file
                    // size, two reserved words and the offset of the pixel data past header and
                    // palette.
                    binaryWriter.Write((ushort) 0x4d42);
                    binaryWriter.Write(14 + bitmapSize);
                    binaryWriter.Write((ushort) 0);
                    binaryWriter.Write((ushort) 0);
                    binaryWriter.Write(14 + bitmapheader_size + colorTableSize);

                    // Only header, palette and colour rows are copied; the mask stays in the
                    // source array and is applied separately below.
                    binaryWriter.Write(file, imageOffset, (int) bitmapSize);

                    binaryWriter.Flush();
                    binaryWriter.BaseStream.Position = 0;
                    Image img = Image.Load(binaryWriter.BaseStream);

                    // Below 32 bpp transparency comes only from the AND mask; 32 bpp bitmaps keep
                    // the alpha they already carry.
                    if (file_bpp < 32)
                    {
                        img.Mutate(x =>
                        {
                            x.ProcessPixelRowsAsVector4((row, point) =>
                            {
                                // The AND mask is stored bottom-up, one bit per pixel
                                long maskOffset = imageOffset + bitmapSize + colorbytesPerRow * (height - 1 - (uint) point.Y);
                                // The loop variable walks pixel columns: column 10 reads mask byte
                                // 1 with bit 0b00100000, since the most significant bit is the
                                // leftmost pixel, and a set bit makes the pixel fully transparent.
                                for (int y = 0; y < row.Length; y++)
                                {
                                    int byteIndex = y % 8;
                                    long andByteIndex = maskOffset + (y / 8);
                                    row[y].W = (file[andByteIndex] & (0b10000000 >> byteIndex)) != 0 ? 0f : 1f;
                                }
                            });
                        });
                    }

                    // The entry records the directory's bit count rather than the one in the
                    // bitmap header.
                    ret.Add(new IconExtractor.IconEntry(img, bpp));
                }
            }
        }
        return ret;
    }

    /// <summary>
    /// Attempt to read the given .ico file
    /// </summary>
    /// <param name="path">Path to .ico file to read</param>
    internal static List<IconExtractor.IconEntry>? ReadIcoFile(string path)
    {
        try
        {
            // Any failure while parsing, such as offsets past the end of the array, discards every
            // entry of the file, logs it and yields null, as does a file with no usable images.
            List<IconExtractor.IconEntry> ret = ReadIcoEntries(File.ReadAllBytes(path));
            if (ret.Count > 0)
            {
                return ret;
            }
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, "Failed to read icon at path: " + path, ex);
        }
        return null;
    }
}
