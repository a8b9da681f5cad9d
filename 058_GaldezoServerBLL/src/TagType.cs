/*
 * Two tag types: Workspace at 0 and Management at 1.
 */
namespace Galdezo.Server.BLL
{
    public enum TagType
    {
        Workspace = 0,
        Management = 1
    }
}
