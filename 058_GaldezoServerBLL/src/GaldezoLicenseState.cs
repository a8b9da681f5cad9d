/*
 * Five license states numbered 0 to 4, with None as the zero default.
 */
namespace Galdezo.Server.BLL
{
    public enum GaldezoLicenseState
    {
        None = 0,
        Expired = 1,
        Invalid = 2,
        Active = 3,
        OverUsage = 4
    }
}
