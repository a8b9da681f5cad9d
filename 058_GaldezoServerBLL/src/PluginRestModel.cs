/*
 * Three plugin models numbered 0 to 2, with Detect as the zero default.
 */
namespace Galdezo.Server.BLL
{
    public enum PluginRestModel
    {
        Detect = 0,
        Exclude = 1,
        Include = 2,
    }
}
