namespace Galdezo.Jwt
{
    /// <summary>
    /// Signature algorithms of a JWS ("alg"), https://tools.ietf.org/html/rfc7518#section-3.1
    /// </summary>
    public enum JwsAlgorithm
    {
        None,
        HS256,
        HS384,
        HS512,
        RS256,
        RS384,
        RS512
    }
}
