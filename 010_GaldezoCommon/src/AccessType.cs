namespace Galdezo.Common
{
    /// <summary>
    /// Names of the actions an access check is made for (the action a policy is asked to grant).
    /// </summary>
    public static class AccessType
    {
        public const string Read = "read";
        public const string List = "list";
        public const string Create = "create";
        public const string Add = "add";
        public const string Write = "write";
        public const string Modify = "modify";
        public const string Update = "update";
        public const string Edit = "edit";
        public const string Move = "move";
        public const string Delete = "delete";
    }
}
