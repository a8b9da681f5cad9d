/*
 * Three policy types numbered 0 to 2, with Script as the zero default.
 */
namespace Galdezo.Server.BLL
{
    public enum PolicyType
    {
        Script = 0,
        Role = 1,
        Team = 2
    }
}
