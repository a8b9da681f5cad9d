/*
 * Four message types; the numbers skip 3 and 4, so Problem is 5.
 */
namespace Galdezo.Server.BLL
{
    public enum MessageType
    {
        Unknown = 0,
        Question = 1,
        Review = 2,
        Problem = 5
    }
}
