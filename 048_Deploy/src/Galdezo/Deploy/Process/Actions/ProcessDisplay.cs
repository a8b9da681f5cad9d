/*
 * Defines four display modes, with fixed values zero through three.
 */
namespace Galdezo.Deploy.Process.Actions
{
    public enum ProcessDisplay
    {
        Normal = 0,
        Hidden = 1,
        Minimized = 2,
        Maximized = 3,
    }
}
