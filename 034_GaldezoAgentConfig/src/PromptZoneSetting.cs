/*
 * Lists prompt zone modes, with Disabled as the default value 0.
 */
namespace Galdezo.Agent.Config
{
    public enum PromptZoneSetting
    {
        Disabled,
        Show,
        Force
    }
}
