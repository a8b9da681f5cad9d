/*
 * Three server types numbered 0 to 2, with Unknown as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum ServerType
    {
        Unknown = 0,
        Primary = 1,
        Satellite = 2
    }
}
