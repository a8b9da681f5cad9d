using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Galdezo.Common
{
    /// <summary>
    /// Extension methods for TextReader
    /// </summary>
    public static class TextReaderExtensions
    {
        /// <summary>
        /// Asynchronously reads the next character from the text reader
        /// </summary>
        public static async Task<int> ReadAsync(this TextReader reader)
        {
            while (true)
            {
                char[] c = new char[1];
                // ConfigureAwait(false) keeps the continuation off the caller's synchronization
                // context, so a caller blocking on this task from a UI thread won't deadlock.
                if (await reader.ReadAsync(c, 0, 1).ConfigureAwait(false) == 1)
                {
                    return c[0];
                }

                break;
            }

            // A zero-character read means end of input, reported as -1 like TextReader.Read().
            return -1;
        }
    }
}
