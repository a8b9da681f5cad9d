/*
 * Four license units numbered 0 to 3, with Unspecified as the zero default.
 */
namespace Galdezo.Server.BLL
{
    public enum LicenseUnit
    {
        Unspecified = 0,
        Concurrent = 1,
        User = 2,
        Device = 3
    }
}
