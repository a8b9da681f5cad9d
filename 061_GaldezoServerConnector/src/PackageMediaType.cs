/*
 * Five media types numbered 0 to 4, with Unknown as zero.
 */
namespace Galdezo.Server.Connector
{
    public enum PackageMediaType
    {
        Unknown = 0,
        Screenshot = 1,
        Video = 2,
        YouTube = 3,
        Banner = 4
    }
}
