namespace Galdezo.Jwt
{
    /// <summary>
    /// How the content encryption key of a JWE is handed on ("alg"), https://tools.ietf.org/html/rfc7518#section-4.1
    /// </summary>
    public enum JweAlgorithm
    {
        /// <summary>
        /// The content key encrypted with RSAES-PKCS1-v1_5.
        /// </summary>
        RSA1_5,

        /// <summary>
        /// The content key encrypted with RSAES OAEP.
        /// </summary>
        RSA_OAEP,

        /// <summary>
        /// The shared key is the content key.
        /// </summary>
        Direct,

        /// <summary>
        /// The content key wrapped with a shared 128 bit key (RFC 3394).
        /// </summary>
        A128KW
    }
}
