/*
 * Three personal package kinds numbered 0 to 2, with Unknown as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum PersonalPackageType
    {
        Unknown = 0,
        Uri = 1,
        Path = 2
    }
}
