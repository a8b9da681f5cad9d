namespace Galdezo.Server.IdentityProvider.Abstract
{
	/// <summary>
	/// The SAML 2.0 names (OASIS SAML 2.0 core, bindings) that the identity providers write into their metadata and
	/// attribute statements.
	/// </summary>
	internal static class Constants
	{
		internal static class Namespaces
		{
			internal const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
		}

		internal static class NameIdentifierFormats
		{
			internal const string Persistent = "urn:oasis:names:tc:SAML:2.0:nameid-format:persistent";
			internal const string Emailaddress = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress";
			internal const string Unspecified = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified";
		}

		internal static class BindingURIs
		{
			internal const string HTTPPost = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
			internal const string HTTPRedirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
		}

		internal static class AttributeNameFormat
		{
			internal const string Unspecified = "urn:oasis:names:tc:SAML:2.0:attrname-format:unspecified";
			internal const string Uri = "urn:oasis:names:tc:SAML:2.0:attrname-format:uri";
		}
	}
}
