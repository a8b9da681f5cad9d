/*
 * Turns scrambled string literals back into text by XOR-ing each character with a mask built from
 * a 16-byte key. The key is read once from an assembly manifest resource. StrDecrypt.decrypt
 * forwards to the Decoder singleton, whose static constructor resolves the resource name through
 * GetResourceName before loading the key.
 */
using Galdezo.API.Common;
using System.IO;
using System.Reflection;
using System.Text;
namespace Galdezo.API.Server.Encoding
{
    internal sealed class StrDecrypt
    {
        internal static string decrypt(string s, int position)
        {
            return Decoder.Instance.Decode(s, position);
        }

        internal static string GetResourceName()
        {
            char[] chars = "Çõêï".ToCharArray();
            int index = chars.Length;
            // Walks the characters from last to first, XOR-ing each with 132; the result is the
            // manifest resource name.
            while (--index >= 0)
                chars[index] = (char)(chars[index] ^ 132);
            return new string(chars);
        }

        private sealed class Decoder
        {
            private static readonly ResourceNameProvider resourceNameProvider;
            public static readonly Decoder Instance;
            private byte[] resourceData;
            static Decoder()
            {
                resourceNameProvider = new ResourceNameProvider(StrDecrypt.GetResourceName);
                Instance = new Decoder();
            }

            private Decoder()
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider.Invoke());
                if (stream != null)
                {
                    // Only 16 bytes are kept, matching the position & 15 index used in Decode,
                    // which relies on this array being filled.
                    resourceData = new byte[16];
                    stream.Read(resourceData, 0, resourceData.Length);
                }
            }

            public string Decode(string s, int position)
            {
                char[] chars = s.ToCharArray();
                int index = s.Length;
                // The mask is key byte position & 15 OR position, so position 20 uses key byte 4
                // OR 20, the same mask for every character.
                while (--index >= 0)
                    chars[index] = (char)(chars[index] ^ (resourceData[position & 15] | position));
                return new string(chars);
            }
        }

        private delegate string ResourceNameProvider();
    }
}
