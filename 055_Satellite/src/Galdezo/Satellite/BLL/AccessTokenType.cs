namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// The kinds of access token; the values are those of the primary server's token types.
    /// </summary>
    public enum AccessTokenType
    {
        Workspace = 1,
        Device = 2,
        Server = 3,
        System = 6,
        User = 10
    }
}
