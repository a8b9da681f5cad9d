/*
 * Five update actions numbered 0 to 4, with None as zero.
 */
namespace Galdezo.Server.BLL
{
    public enum SystemUpdateAction
    {
        None = 0,
        Stage = 1,
        Validate = 2,
        Install = 3,
        ForceInstall = 4
    }
}
