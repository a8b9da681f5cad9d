using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
    private delegate string ResourceNameProvider();

    /// <summary>
    /// Applying the same key twice returns the original text, because the transform is a
    /// per-character XOR.
    /// </summary>
    public static string DecryptText(string text, int key)
    {
        return ResourceDecryptor.Instance.Decrypt(text, key);
    }

    public static string GetResourceName()
    {
        char[] chars = "ÀÇãêË".ToCharArray();
        int index = chars.Length;
        // Walks from the end; each char is XORed independently, so order does not affect the
        // result.
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 134);
        }
        return new string(chars);
    }

    private sealed class ResourceDecryptor
    {
        public static readonly ResourceDecryptor Instance;

        private static readonly ResourceNameProvider resourceNameProvider;

        private byte[] keyBytes;

        static ResourceDecryptor()
        {
            resourceNameProvider = new ResourceNameProvider(GetResourceName);
            Instance = new ResourceDecryptor();
        }

        /// <summary>
        /// keyBytes stays null if the named resource is missing, and Decrypt would then throw.
        /// </summary>
        private ResourceDecryptor()
        {
            Stream stream = Assembly.GetExecutingAssembly()
.GetManifestResourceStream(resourceNameProvider());
            if (stream != null)
            {
                keyBytes = new byte[16];
                // A single Read may return fewer than 16 bytes; the remainder stays zero.
                stream.Read(keyBytes, 0, keyBytes.Length);
            }
        }

        public string Decrypt(string text, int key)
        {
            int index = text.Length;
            char[] chars = text.ToCharArray();
            while (--index >= 0)
            {
                // key & 15 keeps the index within the 16-byte array; for example, key 18 uses
                // keyBytes[2] | 18.
                chars[index] = (char)(chars[index] ^ (keyBytes[key & 15] | key));
            }
            return new string(chars);
        }
    }
}

internal struct WindowPlacement
{
    public Bounds NormalBounds;

    public Bounds MaximizedBounds;
}

internal struct Bounds
{
    public int Left;

    public int Top;

    public int Right;

    public int Bottom;
}
