namespace Galdezo.Jwt
{
    /// <summary>
    /// The family of the content encryption a JWE header selects.
    /// </summary>
    public enum JweKeyMode
    {
        None,

        /// <summary>
        /// AES CBC encryption with an HMAC SHA-2 integrity value.
        /// </summary>
        CbcHmac
    }
}
