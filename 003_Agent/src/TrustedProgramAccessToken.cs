/// <summary>
/// Access token of type TrustedProgram read from a JWT, relying only on the base issue and expiry
/// checks.
/// </summary>
internal sealed class TrustedProgramAccessToken : Galdezo.Agent.BLL.AccessToken
{
    public override Galdezo.Agent.BLL.TokenType Type
    {
        get
        {
            return Galdezo.Agent.BLL.TokenType.TrustedProgram;
        }
    }

    internal TrustedProgramAccessToken(Galdezo.Jwt.JsonWebToken token) : base(token)
    {
    }
}
