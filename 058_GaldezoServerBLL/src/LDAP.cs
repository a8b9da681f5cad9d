namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Attribute names of distinguished names (RFC 4514) that certificates' subjects are read by.
	/// </summary>
	internal static class LDAP
	{
		internal const string CommonName = "CN";
	}
}
