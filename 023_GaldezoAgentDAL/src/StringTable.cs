/*
 * Decodes strings by XORing each character with one byte of a 16-byte key read from an embedded
 * resource, whose name is itself XOR-decoded; the key is loaded once, when the class is first
 * used.
 */
using System;
using System.IO;
using System.Reflection;

internal static class StringTable
{
    private static readonly Byte[] key = LoadKey();

    public static String Get(String text, Int32 seed)
    {
        Char[] chars = text.ToCharArray();
        for (Int32 i = chars.Length - 1; i >= 0; i--)
            chars[i] = (Char)(chars[i] ^ (key[seed & 15] | seed));
        return new String(chars);
    }

    private static String ResourceName()
    {
        Char[] chars = "=65\u000C".ToCharArray();
        for (Int32 i = chars.Length - 1; i >= 0; i--)
            chars[i] = (Char)(chars[i] ^ 100);
        return new String(chars);
    }

    private static Byte[] LoadKey()
    {
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName());
        if (stream == null)
            return null;
        Byte[] data = new Byte[16];
        stream.Read(data, 0, data.Length);
        return data;
    }
}
