/// <summary>
/// Decoder of the strings this part keeps hidden. No decoder is written: the hidden value is handed
/// on as it is.
/// </summary>
internal static class StringDecoder
{
    internal static string Decode(string value, int key) => value;
}
