/*
 * Lists the two configuration kinds, user and device, with User as zero.
 */
namespace Galdezo.Config
{
    public enum ConfigurationType
    {
        User = 0,
        Device
    }
}
