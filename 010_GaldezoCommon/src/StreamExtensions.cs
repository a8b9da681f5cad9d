using System;
using System.IO;
using System.Threading.Tasks;

namespace Galdezo.Common
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Copies <paramref name="length"/> bytes (or up to the end of the source) into the destination.
        /// </summary>
        public static async Task CopyChunkToAsync(this Stream source, Stream destination, long length)
        {
            byte[] buffer = new byte[81920];
            int read;

            while (length > 0 && (read = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, length)).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                length -= read;
            }
        }
    }
}
