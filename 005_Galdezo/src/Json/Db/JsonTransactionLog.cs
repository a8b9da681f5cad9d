using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// The journal of a JSON database: every committed transaction is appended as one line, so
    /// transactions not yet in the database file can be applied again when the database starts.
    /// With a key, each line is encrypted.
    /// </summary>
    internal sealed class JsonTransactionLog
    {
        private readonly object m_Sync = new object();
        private readonly string m_Filename;
        private readonly byte[] m_Key;
        private readonly Action<string> m_Created;

        internal JsonTransactionLog(string filename, string key, Action<string> created = null)
        {
            m_Filename = filename;
            m_Key = key == null ? null : SHA256.HashData(Encoding.UTF8.GetBytes(key));
            m_Created = created;
        }

        /// <summary>
        /// Reads the logged transactions in order; a line left incomplete by an interrupted write
        /// ends the log.
        /// </summary>
        internal IEnumerable<JsonTransaction> Transactions()
        {
            if (!File.Exists(m_Filename))
                yield break;

            foreach (string line in File.ReadAllLines(m_Filename))
            {
                if (line.Length == 0)
                    continue;

                JsonTransaction transaction;
                try
                {
                    transaction = JsonSerializer.FromString<JsonTransaction>(Decode(line), JsonDatabase.ObjectContract);
                }
                catch (Exception)
                {
                    yield break;
                }
                yield return transaction;
            }
        }

        /// <summary>
        /// Appends a committed transaction and flushes it to the disk.
        /// </summary>
        internal void Write(JsonTransaction transaction)
        {
            byte[] line = Encoding.UTF8.GetBytes(Encode(JsonSerializer.ToString(transaction, JsonDatabase.ObjectContract)) + "\n");
            lock (m_Sync)
            {
                bool created = !File.Exists(m_Filename);
                using (FileStream stream = new FileStream(m_Filename, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    stream.Write(line, 0, line.Length);
                    stream.Flush(true);
                }
                if (created)
                    m_Created?.Invoke(m_Filename);
            }
        }

        /// <summary>
        /// Empties the log.
        /// </summary>
        internal void Clear()
        {
            lock (m_Sync)
            {
                if (File.Exists(m_Filename))
                    File.WriteAllBytes(m_Filename, Array.Empty<byte>());
            }
        }

        private string Encode(string json)
        {
            if (m_Key == null)
                return json;

            using (Aes aes = Aes.Create())
            {
                aes.Key = m_Key;
                byte[] data = aes.EncryptCbc(Encoding.UTF8.GetBytes(json), aes.IV);
                byte[] result = new byte[aes.IV.Length + data.Length];
                aes.IV.CopyTo(result, 0);
                data.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        private string Decode(string line)
        {
            if (m_Key == null)
                return line;

            byte[] data = Convert.FromBase64String(line);
            using (Aes aes = Aes.Create())
            {
                aes.Key = m_Key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
            }
        }
    }
}
