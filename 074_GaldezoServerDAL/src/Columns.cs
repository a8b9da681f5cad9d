namespace Galdezo.Server.DAL
{
    /// <summary>Columns of [Actions] in the order the action reader takes them.</summary>
    internal static class Columns
    {
        internal const string All = "[ID], [Parent], [Name], [Type], [Enabled], [Position], [IgnoreErrors], [Context], [Settings], [TS]";
    }

    /// <summary>Position expressions of the action statements.</summary>
    internal static class SqlPosition
    {
        internal const string Insert = "@Position";

        internal const string Move = "@Position";
    }

    /// <summary>Fields of <see cref="Action"/> that a modify writes; each is its column too.</summary>
    internal static class DataField
    {
        internal const string Actions_Name = nameof(Action.Name);
        internal const string Actions_Enabled = nameof(Action.Enabled);
        internal const string Actions_Type = nameof(Action.Type);
        internal const string Actions_IgnoreErrors = nameof(Action.IgnoreErrors);
        internal const string Actions_Context = nameof(Action.Context);
        internal const string Actions_Settings = nameof(Action.Settings);
    }
}
