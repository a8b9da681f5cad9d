/*
 * Enumerates agent setting preferences; PreferLocal is an alias, so it and PreferConfig both equal
 * 1.
 */
namespace Galdezo.Agent.Config
{
    public enum AgentSettings
    {
        PreferZone,
        PreferConfig,
        PreferLocal = PreferConfig,
        Disabled,
    }
}
