/*
 * Converts between query strings and NameValueCollection. ParseAsync reads a stream to text and
 * passes it to Parse, which splits on '&' and on each pair's first '=' and unescapes both sides.
 * Create escapes a collection and joins it back. The collection keeps repeated keys as several
 * values of one key.
 */
namespace Galdezo.WebServer
{
    using Galdezo.Logger;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Specialized;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;

    public static class HttpQuery
    {
        public static async Task<NameValueCollection> ParseAsync(Stream body)
        {
            string content = null;
            // Disposing the reader also closes the body stream.
            using (var reader = new StreamReader(body))
                content = await reader.ReadToEndAsync().ConfigureAwait(false);


            return Parse(content);
        }

        public static NameValueCollection Parse(string query)
        {
            NameValueCollection nameValueCollection = new NameValueCollection();

            // Callers must strip the leading '?' themselves, and a null query throws on the Length
            // check.
            if (query.Length > 0 && query[0] == '?')
                throw (new ArgumentException("Ignore leading '?'", "query"));

            foreach (string keypair in query.Split(new[] { '&' }))
            {
                if (keypair.Length == 0)
                    continue;

                string[] parts = keypair.Split(new[] { '=' }, 2);

                if (parts.Length == 2)
                    nameValueCollection.Add(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]));
                else
                    nameValueCollection.Add(Uri.UnescapeDataString(parts[0]), null);
            }

            return nameValueCollection;
        }

        public static string Create(NameValueCollection parameters)
        {
            StringBuilder combined = new StringBuilder();
            foreach (string key in parameters.AllKeys)
                foreach (string value in parameters.GetValues(key) ?? new string[] { null })
                {
                    if (combined.Length > 0)
                        combined.Append('&');

                    combined.Append(Uri.EscapeDataString(key));
                    if (value != null)
                    {
                        combined.Append('=');
                        combined.Append(Uri.EscapeDataString(value));
                    }
                }

            return combined.ToString();
        }
    }
}
