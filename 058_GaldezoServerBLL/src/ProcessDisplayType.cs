/*
 * Three display types; the numbers skip 1, so Minimized is 2.
 */
namespace Galdezo.Server.BLL
{
    public enum ProcessDisplayType
    {
        Normal = 0,
        Minimized = 2,
        Maximized = 3
    }
}
