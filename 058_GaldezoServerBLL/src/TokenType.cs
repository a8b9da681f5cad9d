/*
 * Twelve token types numbered consecutively, from Unknown at 0 to FederatedState at 11.
 */
namespace Galdezo.Server.BLL
{
    public enum TokenType
    {
        Unknown = 0,
        Workspace = 1,
        Device = 2,
        Server = 3,
        Refresh = 4,
        Code = 5,
        System = 6,
        Authentication = 7,
        Reporting = 8,
        Satellite = 9,
        User = 10,
        FederatedState = 11
    }
}
