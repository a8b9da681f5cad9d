/*
 * Four access levels numbered 0 to 3, with None as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum SettingAccess
    {
        None = 0,
        System = 1,
        Privileged = 2,
        Everyone = 3
    }
}
