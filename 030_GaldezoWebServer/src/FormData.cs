/*
 * Reads and writes key=value pairs joined by '&'. ParseAsync reads a whole stream as text, splits
 * each pair at its first '=' and unescapes both sides into a dictionary. ToStreamAsync escapes a
 * dictionary and joins it back into the same shape. Both methods dispose their reader or writer,
 * which also closes the stream passed in.
 */
namespace Galdezo.WebServer
{
    using Galdezo.Logger;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Principal;
    using System.Text;
    using System.Threading.Tasks;

    public static class FormData
    {
        public static async Task<Dictionary<string, object>> ParseAsync(Stream stream)
        {
            string content = null;
            Dictionary<string, object> retn = new Dictionary<string, object>(4);

            using (var reader = new StreamReader(stream))
                content = await reader.ReadToEndAsync().ConfigureAwait(false);

            // RemoveEmptyEntries drops empty pieces, so "a=1&&b" yields only a and b.
            foreach (string keypair in content.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {

                string[] parts = keypair.Split(new[] { '=' }, 2);

                if (parts.Length == 2)
                    retn.Add(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]));
                else
                    retn.Add(Uri.UnescapeDataString(parts[0]), null);
            }

            return retn;
        }

        public static async Task ToStreamAsync(Stream stream, Dictionary<string, object> data)
        {
            StringBuilder combined = new StringBuilder();
            foreach (var entry in data)
            {
                if (combined.Length > 0)
                    combined.Append('&');

                combined.Append(Uri.EscapeDataString(entry.Key));
                if (entry.Value != null)
                {
                    string strEntry = entry.Value.ToString();
                    // Null values and values whose text is empty are both written as a bare key,
                    // so {k:""} becomes "k", which ParseAsync reads back as k:null.
                    if (strEntry.Length > 0)
                    {
                        combined.Append('=');
                        combined.Append(Uri.EscapeDataString(strEntry));
                    }
                }
            }

            using (var writer = new StreamWriter(stream))
                await writer.WriteAsync(combined.ToString()).ConfigureAwait(false);
        }
    }
}
