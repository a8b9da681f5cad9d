namespace Galdezo.Jwt
{
    public enum JsonWebTokenType
    {
        JWT,
        JWS,
        JWE
    }
}
