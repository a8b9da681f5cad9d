namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Statement parts of the workspace items. Their text is not in the repo, so each part is
    /// empty.
    /// </summary>
    internal static class SQL
    {
        internal static class WorkspaceItems
        {
            internal const string Create = "";
            internal const string Cancel = "";
            internal const string Enum = "";
            internal const string Columns = "";
            internal const string RowId = "";
            internal const string Table = "";
            internal const string ShortcutID = "";
            internal const string SnapshotID = "";
            internal const string Update = "";
            internal const string Move = "";
            internal const string Launch = "";
            internal const string Modify = "";
            internal const string Delete = "";
            internal const string Reset = "";
            internal const string List = "";
            internal const string Clean = "";
        }

        internal static class UserShortcuts
        {
            internal const string Table = "";
            internal const string ID = "";
        }

        internal static class ShortcutSnapshots
        {
            internal const string Table = "";
            internal const string ID = "";
        }
    }
}
