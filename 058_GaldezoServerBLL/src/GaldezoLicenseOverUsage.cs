/*
 * Four over-usage levels, numbered in steps of 25 from Disabled at 0 to Prompt at 75.
 */
namespace Galdezo.Server.BLL
{
    public enum GaldezoLicenseOverUsage
    {
        Disabled = 0,
        Allow = 25,
        Informational = 50,
        Prompt = 75
    }
}
