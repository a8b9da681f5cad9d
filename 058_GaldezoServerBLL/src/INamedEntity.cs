/*
 * Contract for entities that expose a display name to callers.
 */
namespace Galdezo.Server.BLL
{
    public interface INamedEntity
    {
        string Name { get; }
    }
}
