using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Galdezo.Agent.Shared
{
    /// <summary>
    /// Writes an image as the packed 24-bit data of an icns icon: the red, green and blue planes one
    /// after another, each compressed with <see cref="ImageEncoderHelper.PackBits"/>.
    /// </summary>
    public sealed partial class ImageEncoderPackedRgb24
    {
        public void Encode<TPixel>(Image<TPixel> image, Stream stream) where TPixel : unmanaged, IPixel<TPixel>
        {
            using var rgba = image.CloneAs<Rgba32>();
            var size = rgba.Width * rgba.Height;
            var planes = new[] { new byte[size], new byte[size], new byte[size] };
            for (var y = 0; y < rgba.Height; y++)
            {
                for (var x = 0; x < rgba.Width; x++)
                {
                    var pixel = rgba[x, y];
                    var i = y * rgba.Width + x;
                    planes[0][i] = pixel.R;
                    planes[1][i] = pixel.G;
                    planes[2][i] = pixel.B;
                }
            }

            foreach (var plane in planes)
                stream.Write(ImageEncoderHelper.PackBits(plane));
        }
    }

    /// <summary>
    /// Writes an image's alpha channel as the 8-bit mask of an icns icon, one byte a pixel.
    /// </summary>
    public sealed partial class ImageEncoderA8
    {
        public void Encode<TPixel>(Image<TPixel> image, Stream stream) where TPixel : unmanaged, IPixel<TPixel>
        {
            using var rgba = image.CloneAs<Rgba32>();
            var mask = new byte[rgba.Width * rgba.Height];
            for (var y = 0; y < rgba.Height; y++)
                for (var x = 0; x < rgba.Width; x++)
                    mask[y * rgba.Width + x] = rgba[x, y].A;

            stream.Write(mask);
        }
    }
}
