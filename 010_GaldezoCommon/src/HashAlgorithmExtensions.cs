using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Common
{
    /// <summary>
    /// Provides extension methods for the hash algorithm classes.
    /// </summary>
    public static class HashAlgorithmExtensions
    {
        /// <summary>
        /// Computes the hash value for the specified stream.
        /// </summary>
        /// <param name="ha">Hash algorithm.</param>
        /// <param name="input">Input stream to compute the hash value from.</param>
        /// <param name="bufferSize">Buffer size to read from the input stream.</param>
        /// <returns>Task to return the computed hash value.</returns>
        public static Task<byte[]> ComputeHashAsync(this HashAlgorithm ha, Stream input, int bufferSize)
        {
            return ha.ComputeHashAsync(input, bufferSize, CancellationToken.None);
        }

        /// <summary>
        /// Computes the hash value for the specified stream.
        /// </summary>
        /// <param name="ha">Hash algorithm.</param>
        /// <param name="input">Input stream to compute the hash value from.</param>
        /// <returns>Task to return the computed hash value.</returns>
        public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm ha, Stream input, int bufferSize, CancellationToken cancellationToken)
        {
            int read;
            byte[] buffer = new byte[bufferSize];

            do
            {
                if ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
                {
                    ha.TransformBlock(buffer, 0, read, null, 0);
                }
                else
                {
                    ha.TransformFinalBlock(buffer, 0, 0);
                }
            }
            while (read != 0);

            return ha.Hash;
        }
    }
}
