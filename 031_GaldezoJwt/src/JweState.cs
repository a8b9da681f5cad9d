namespace Galdezo.Jwt
{
    public enum JweState
    {
        Unencrypted,
        Encrypted,
        Decrypted
    }
}
