/*
 * Holds lowercase permission verb strings for adding, removing and CRUD operations; the value of
 * View is "read".
 */
namespace Galdezo.Agent.BLL
{
    public static class Authorization
    {
        public const string Add = "add";
        public const string Remove = "remove";

        public const string Create = "create";
        public const string View = "read";
        public const string Update = "update";
        public const string Delete = "delete";
    }
}
