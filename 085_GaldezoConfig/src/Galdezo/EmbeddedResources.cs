/*
 * Transforms strings by XOR against a 16-byte table taken from an embedded assembly resource. Read
 * passes each string and key to one shared Open instance, which loads the table once, and
 * GetString supplies the resource name.
 */
using System.Text;

namespace Galdezo
{
    internal sealed class EmbeddedResources
    {
        delegate string Retrieve();

        private sealed class Open
        {
            static readonly Retrieve _retrieve = new Retrieve(EmbeddedResources.GetString);
            public static readonly Open Instance = new Open();

            byte[] _data;

            /// <summary>
            /// The explicit static constructor defers type initialization to first use, so the
            /// resource is read when Read is first called.
            /// </summary>
            static Open()
            {
            }

            Open()
            {
                var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(_retrieve());

                if (stream != null)
                {
                    _data = new byte[16];

                    stream.Read(_data, 0, _data.Length);
                }
            }

            public string RetrieveString(string value, int key)
            {

                int length = value.Length;
                var chars = value.ToCharArray();
                while (length-- > 0)
                {
                    // key & 0xF selects one of the 16 table bytes, which is then OR-ed with key.
                    // For key 0x23 every char is XOR-ed with _data[3] | 0x23, and a second pass
                    // with the same key gives back the input.
                    chars[length] ^= (char)(_data[key & 0xF] | key);
                }
                return new string(chars);
            }
        }


        public static string Read(string value, int key)
        {
            return Open.Instance.RetrieveString(value, key);
        }

        public static string GetString()
        {
            char[] bytes = "".ToCharArray();
            int index = bytes.Length;

            while (--index >= 0)
                bytes[index] ^= (char)120;

            return new string(bytes);

        }
    }
}
