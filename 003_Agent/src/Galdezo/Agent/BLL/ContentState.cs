/*
 * Pairs the requested states (Download, Delete) with their in-progress and final states.
 */
namespace Galdezo.Agent.BLL
{
    public enum ContentState
    {
        Download,
        Downloading,
        Available,
        Delete,
        Deleting,
        Unavailable
    }
}
