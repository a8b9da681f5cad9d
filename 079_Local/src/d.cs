/// <summary>
/// Decoder of the strings this part keeps hidden. No decoder is written: the hidden value is handed
/// on as it is.
/// </summary>
internal static class d
{
	internal static string be(string value, int key) => value;
}
