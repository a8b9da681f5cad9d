namespace Galdezo.Server.DAL
{
    /// <summary>
    /// String resources of the data access layer. The package snapshot queries and the legacy
    /// parameter names live in a resource table that is not in the repo; their keys are handed
    /// on as they are.
    /// </summary>
    internal static class Resources
    {
        internal const string ExceptionUnexpectedReturnValue = nameof(ExceptionUnexpectedReturnValue);

        internal const string package_snapshots_sql_query_get_all_checksum = nameof(package_snapshots_sql_query_get_all_checksum);
        internal const string package_snapshots_sql_query_get_all_changes = nameof(package_snapshots_sql_query_get_all_changes);
        internal const string package_snapshots_sql_query_list = nameof(package_snapshots_sql_query_list);
        internal const string package_snapshots_sql_query_get = nameof(package_snapshots_sql_query_get);
        internal const string package_snapshots_sql_query_insert = nameof(package_snapshots_sql_query_insert);
        internal const string package_snapshots_sql_query_update = nameof(package_snapshots_sql_query_update);
        internal const string package_snapshots_sql_query_publish = nameof(package_snapshots_sql_query_publish);
        internal const string package_snapshots_sql_query_archive = nameof(package_snapshots_sql_query_archive);
        internal const string package_snapshots_sql_query_verify = nameof(package_snapshots_sql_query_verify);
        internal const string package_snapshots_sql_query_delete = nameof(package_snapshots_sql_query_delete);
        internal const string package_snapshots_sql_query_clean_personal = nameof(package_snapshots_sql_query_clean_personal);
        internal const string package_snapshots_sql_query_clean = nameof(package_snapshots_sql_query_clean);
        internal const string package_snapshots_sql_query_clone = nameof(package_snapshots_sql_query_clone);
        internal const string package_snapshots_sql_query_touch = nameof(package_snapshots_sql_query_touch);

        internal static string GetString(string name) => name;

        internal static class DatabaseLegacy
        {
            internal const string Parameter_COMMON_DEVICECOLLECTIONMEMBERS_PARENT = nameof(Parameter_COMMON_DEVICECOLLECTIONMEMBERS_PARENT);
            internal const string Parameter_COMMON_DEVICECOLLECTIONMEMBERS_DEVICE = nameof(Parameter_COMMON_DEVICECOLLECTIONMEMBERS_DEVICE);
            internal const string Parameter_COMMON_DEVICECOLLECTIONMEMBERS_WORKERVAR = nameof(Parameter_COMMON_DEVICECOLLECTIONMEMBERS_WORKERVAR);
        }
    }
}
