namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Helper of the texts the code names by key; it hands the key on as it is, nothing is looked up.
	/// </summary>
	internal static class Literal
	{
		internal static string _(string value) => value;
	}
}
