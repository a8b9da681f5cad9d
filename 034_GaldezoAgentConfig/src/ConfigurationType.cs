/*
 * Separates user from device configuration, as values 0 and 1.
 */
namespace Galdezo.Agent.Config
{
    public enum ConfigurationType
    {
        User,
        Device
    }
}
