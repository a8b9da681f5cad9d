/// <summary>
/// Decoder of the strings this part keeps hidden. No decoder is written: the hidden value is handed
/// on as it is, and a hidden string with no text in the call reads as empty.
/// </summary>
internal static class v4L8N4F19
{
    internal static string v1E73K0nt06pV(int index, int key) => string.Empty;
}
