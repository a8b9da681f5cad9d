using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Galdezo.Agent.Shared
{
    public static class ImageEncoderHelper
    {
        /// <summary>
        /// each group starts with a control byte
        /// use top bit to determine type (1 = run group, 0 = raw group)
        /// use lower 7 bits of control group to determine number of bytes in group
        /// the + 1 is because there are no empty groups so can store 1 more
        /// </summary>
        public static byte[] PackBits(byte[] input)
        {
            var output = new List<byte>(input.Length);
            var rawGroup = new List<byte>(Math.Min(input.Length, 128));

            for (var i = 0; i < input.Length; ++i)
            {
                if (rawGroup.Count == 128) // max raw group len: 7 bits (0x7f [127] + 1 = 128)
                {
                    output.Add((byte)(rawGroup.Count - 1)); // write the control byte
                    output.AddRange(rawGroup); //do the actual writing of some raw bytes

                    rawGroup.Clear();
                }

                var b = input[i];
                byte runLen = 1;

                for (var j = i + 1; j < input.Length; ++j)
                {
                    if (input[j] != b || runLen >= 129) break;
                    
                    runLen++;
                }

                // if it's a big enough run, flush the latest raw group, then start a run
                if (runLen > 3)
                {
                    if (rawGroup.Count > 0)
                    {
                        output.Add((byte)(rawGroup.Count - 1));
                        output.AddRange(rawGroup);
                        rawGroup.Clear();
                    }

                    output.Add((byte)(0x80 + runLen - 3)); //3 gets subtracted
                    output.Add(b); //write value to be run

                    i += runLen - 1;
                }
                else
                {
                    rawGroup.Add(b);
                }
            }

            if (rawGroup.Count > 0)
            {
                output.Add((byte)(rawGroup.Count - 1));
                output.AddRange(rawGroup);
                rawGroup.Clear();
            }
            
            return output.ToArray();
        }
    }

    public sealed partial class ImageEncoderPackedRgb24 : IImageEncoder
    {
        private readonly bool _interfaceSkipMetadata;

        public bool SkipMetadata {get; init;} = true;

        Task IImageEncoder.EncodeAsync<TPixel>(Image<TPixel> image, Stream stream, CancellationToken cancellationToken)
        {
            ((IImageEncoder)this).Encode(image, stream);
            
            return Task.CompletedTask;
        }
    }

    public sealed partial class ImageEncoderA8 : IImageEncoder
    {
        private readonly bool _interfaceSkipMetadata;

        public bool SkipMetadata {get; init;} = true;

        
        Task IImageEncoder.EncodeAsync<TPixel>(Image<TPixel> image, Stream stream, CancellationToken cancellationToken)
        {
            ((IImageEncoder)this).Encode(image, stream);
            
            return Task.CompletedTask;
        }
    }


    public static class ImageExtensions
    {
        public static Image ResizeImage(this Image image, int dstWidth, int dstHeight)
        {
            // Calculate the scale factor while maintaining the aspect ratio
            var scale = Math.Max((double)dstWidth / image.Width, (double)dstHeight / image.Height);

            // Define the source rectangle (original image)
            var srcRect = new Rectangle(0, 0, image.Width, image.Height);

            // Define the destination rectangle (resized image while maintaining aspect ratio)
            var dstRect = new Rectangle(0, 0, (int)Math.Round(image.Width * scale), (int)Math.Round(image.Height * scale));

            // Center the resized image within the destination rectangle
            dstRect.X = (dstWidth - dstRect.Width) / 2;
            dstRect.Y = (dstHeight - dstRect.Height) / 2;

            // Resize the image using Bicubic resampling
            return image.Clone(ctx =>
                ctx.Resize(dstWidth, dstHeight, KnownResamplers.Bicubic, srcRect, dstRect, false)
            );
        }

        private static string GetIcnsFileKey(int iconSize, bool retina)
        {
            return iconSize switch
            {
                16 => retina ? null : "icp4",
                32 => retina ? null : "icp5",
                48 => retina ? null : "icp6",
                128 => retina ? "ic13" : "ic07",
                256 => retina ? "ic14" : "ic08",
                512 => retina ? "ic09" : "ic09",
                _ => null
            };
        }

        private static string GetIcnsMaskKey(int iconSize)
        {
            return iconSize switch
            {
                16 => "is32",
                32 => "il32",
                48 => "ih32",
                _ => null
            };
        }

        private static void WriteInt(Stream stream, int i)
        {
            var data = BitConverter.GetBytes(i);
            Array.Reverse(data);
            stream.Write(data);
        }

        private static int WriteIcnsContent(string key, Stream contentStream, Stream output)
        {
            if (key == null) return 0;

            var len = (int)contentStream.Length + 8;

            output.Write(Encoding.ASCII.GetBytes(key));
            WriteInt(output, len);
            contentStream.Position = 0;
            contentStream.CopyTo(output);

            return len;
        }

        public static bool SaveAsIco(this Image image, Stream stream)
        {
            // http://www.drdobbs.com/windows/programming-windows-vista-icons/184416567?pgno=5
            using (var pngstream = new MemoryStream())
            {
                // Save to png
                SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, pngstream);
                pngstream.Position = 0;
                
                // Write icon
                using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
                {
                    // Write Header (6 bytes)
                    writer.Write((short)0); // Reserved, always 0
                    writer.Write((short)1); // Type (1 means icon)
                    writer.Write((short)1); // Image count
                    
                    // Write Entry (16 bytes)
                    writer.Write((byte)image.Width); // Image width
                    writer.Write((byte)image.Height); // Image height
                    writer.Write((byte)0); // Colors (0 means no palette)
                    writer.Write((byte)0); // Reserved, always 0
                    writer.Write((short)0); // Color planes
                    writer.Write((short)32); // Bit depth
                    writer.Write((int)pngstream.Length); // Total Size (in bytes)
                    writer.Write(sizeof(short) // Reserved, always 0
                                 + sizeof(short) // Type
                                 + sizeof(short) // Image count
                                 + sizeof(byte) // Width
                                 + sizeof(byte) // Height
                                 + sizeof(byte) // Colors
                                 + sizeof(byte) // Reserved, always 0
                                 + sizeof(short) // Color planes
                                 + sizeof(short) // Bit depth
                                 + sizeof(int) // Total Size (in bytes)
                                 + sizeof(int) // Image offset
                                ); // Total bytes so far
                }
                
                // Content Part
                pngstream.CopyTo(stream);
            }

            return true;
        }

        public static bool SaveAsIco(this Image sourceImage, string path)
        {
            using (var fileStream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                return SaveAsIco(sourceImage, fileStream);
            }
        }

        public static bool SaveAsIcns(this Image sourceImage, Stream stream)
        {
            var totalLen = 0;

            // Default icns header
            stream.Write(Encoding.ASCII.GetBytes("icns"));
            WriteInt(stream, 0);

            var iconSizes = new[]
            {
                16,
                32,
                48,
                128,
                256,
                512,
                1024
            };

            foreach (var iconSize in iconSizes)
            {
                var resizedImage = sourceImage.Width != iconSize || sourceImage.Height != iconSize
                    ? sourceImage.ResizeImage(iconSize, iconSize)
                    : sourceImage;

                using (var pixel = new MemoryStream())
                {
                    if (iconSize <= 48)
                    {
                        resizedImage.Save(pixel, new ImageEncoderPackedRgb24());                        
                    }
                    else
                    {
                        SixLabors.ImageSharp.ImageExtensions.SaveAsPng(resizedImage, pixel);                        
                    }
                        
                    totalLen += WriteIcnsContent(GetIcnsFileKey(iconSize, false), pixel, stream);
                    totalLen += WriteIcnsContent(GetIcnsFileKey(iconSize / 2, true), pixel, stream);

                    var iconMask = GetIcnsMaskKey(iconSize);
                    
                    if (iconMask != null)
                    {
                        using (var mask = new MemoryStream())
                        {
                            resizedImage.Save(mask, new ImageEncoderA8());
                            totalLen += WriteIcnsContent(iconMask, mask, stream);
                        }
                    }
                }
            }

            // Edit icns header
            stream.Position = 4;
            WriteInt(stream, totalLen + 8);
            
            stream.Flush();
            
            return true;
        }

        public static bool SaveAsIcns(this Image sourceImage, string path)
        {
            using (var fileStream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                return SaveAsIcns(sourceImage, fileStream);
            }
        }
    }
}
