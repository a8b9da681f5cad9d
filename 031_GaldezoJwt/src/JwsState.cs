namespace Galdezo.Jwt
{
    public enum JwsState
    {
        Unsigned,
        Signed,
        Verified
    }
}
