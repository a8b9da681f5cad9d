/*
 * Five team privileges numbered 0 to 4, from User up to Owner.
 */
namespace Galdezo.Server.BLL
{
    public enum TeamPrivilege
    {
        User = 0,
        Publisher = 1,
        Editor = 2,
        Moderator = 3,
        Owner = 4
    }
}
