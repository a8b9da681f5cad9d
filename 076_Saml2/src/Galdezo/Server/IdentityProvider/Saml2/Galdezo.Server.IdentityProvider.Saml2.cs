/*
 * Enumerates four attribute name formats, numbered 0 to 3 in declaration order.
 */
#region Namespace definition and module info

namespace Galdezo.Server.IdentityProvider.Saml2
{
    public enum AttributeNameFormat
    {
        Basic,
        Custom,
        Unspecified,
        Uri
    }
}

#endregion
