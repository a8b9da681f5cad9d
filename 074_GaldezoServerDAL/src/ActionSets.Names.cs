namespace Galdezo.Server.DAL
{
    public static partial class ActionSets
    {
        /// <summary>Cache scope key of the action sets.</summary>
        private const string CacheKey = Constants.CachePrefix + ".ActionSets";

        /// <summary>Hands the hidden statement text on as it is.</summary>
        private static string BlockString(string value, int key) => value;

        /// <summary>Parameter names; the changed-field names of <see cref="ActionSet"/> too.</summary>
        private static class SqlName
        {
            internal const string Id = "ID";
            internal const string Parent = "Parent";
            internal const string Name = "Name";
            internal const string Type = "Type";
            internal const string Collection = "Collection";
            internal const string Enabled = "Enabled";
            internal const string Position = "Position";
            internal const string Process = "Process";
            internal const string Frequency = "Frequency";
            internal const string Key = "Key";
        }
    }
}
