namespace Galdezo.API.Server.V3
{
	// Hidden strings: the helper hands its string on as it is.
	internal static class c
	{
		internal static string fq(string value, int key) => value;
	}
}
