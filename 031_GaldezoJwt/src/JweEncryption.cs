namespace Galdezo.Jwt
{
    /// <summary>
    /// Content encryption of a JWE ("enc"), https://tools.ietf.org/html/rfc7518#section-5.1
    /// </summary>
    public enum JweEncryption
    {
        A128CBC_HS256,
        A192CBC_HS384,
        A256CBC_HS512
    }
}
