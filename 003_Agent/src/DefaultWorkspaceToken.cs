/// <summary>
/// Workspace access token built from a JWT, with every claim check done by AccessTokenWorkspace.
/// </summary>
internal sealed class DefaultWorkspaceToken : Galdezo.Agent.BLL.AccessTokenWorkspace
{
    internal DefaultWorkspaceToken(Galdezo.Jwt.JsonWebToken token) : base(token)
    {
    }
}
