using System;
using System.Collections.Generic;

using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL {

    /// <summary>
    /// Procedures to work with <see cref="Approval"/> from the database.
    /// </summary>
    public static class Approvals {
        private static readonly string getQuery;
        private static readonly string listQuery;
        private static readonly string modifyQuery;
        private static readonly string removeQuery;

        /// <summary>
        /// Loads a specific <see cref="Approval"/> from the database.
        /// </summary>
        /// <param name="id">
        /// The globally unique id of the data-object.
        /// </param>
        /// <param name="behavior">
        /// Specifies the behaviour of the system towards the cache.
        /// </param>
        /// <param name="access">
        /// Specifies the type of access to the cache.
        /// </param>
        /// <returns>
        /// The <see cref="Approval"/> that was loaded from the database and optionally stored in a cache; or <c>null</c> if no such <see cref="Approval"/> exists.
        /// </returns>
        public static Approval Get (Guid id, CacheBehavior behavior, CacheAccess access) {
            QueryOptions options;
            CacheScope.Process (ref behavior, ref access, out options);

            using (var reader = Database.Query (Approvals.getQuery, QueryHint.SingleResultSet, options | QueryOptions.ReadOnly, new [] { new global::System.Data.SqlClient.SqlParameter ("id", id) }))
                if (reader.Read ())
                    return Approvals.Load (reader, access);

            return null;
        }

        /// <summary>
        /// Lists <see cref="Approval">Approvals</see> from the database.
        /// </summary>
        /// <param name="packages">
        /// List of all relevant packages to list approvals of.
        /// </param>
        /// <param name="behavior">
        /// Specifies the behaviour of the system towards the cache.
        /// </param>
        /// <param name="access">
        /// Specifies the type of access to the cache.
        /// </param>
        /// <returns>
        /// The list of <see cref="Approval">Approvals</see> that have been loaded.
        /// </returns>
        public static IEnumerable<Approval> List (IEnumerable<Guid> packages, CacheBehavior behavior, CacheAccess access) {
            var set = new HashSet<Guid> (packages);
            if (set.Count == 0) yield break;

            QueryOptions options;
            CacheScope.Process (ref behavior, ref access, out options);

            using (var reader = Database.Query (Approvals.listQuery, QueryHint.Default, options | QueryOptions.ReadOnly, new [] { TableTypeParameters.List("packages", set) }))
                while (reader.Read ()) yield return Approvals.Load (reader, access);
        }

        private static Approval Load (global::System.Data.SqlClient.SqlDataReader reader, CacheAccess access) {
            return new Approval (reader.GetGuid (0)) { Parent = reader.GetGuid (1), Package = reader.GetGuid (2), State = reader.GetByte (3), RequestedAt = reader.GetDateTimeUtc (4), Description = !reader.IsDBNull(5) ? reader.GetString (5) : null, ModifiedAt = reader.IsDBNull (6) ? default (DateTime?) : reader.GetDateTimeUtc (6), ModifiedBy = !reader.IsDBNull (7) ? reader.GetString (7) : null, ModifiedReason = !reader.IsDBNull (8) ? reader.GetString (8) : null, ObjectVersion = reader.GetTimestamp (9) }.InstanceSelf<Approval> (access);
        }

        /// <summary>
        /// Modifies an approval.
        /// </summary>
        /// <param name="id">
        /// The id of the approval to modify.
        /// </param>
        /// <param name="state">
        /// The new state of the approval.
        /// </param>
        /// <param name="modifiedBy">
        /// The user that modifies the approval, or <c>null</c> to use the system user.
        /// </param>
        /// <param name="reason">
        /// Reason as to why the approval was modified, or <c>null</c> if no reason should be provided.
        /// </param>
        /// <returns>
        /// <c>true</c> if the <see cref="Approval"/> was modified; <c>false</c> otherwise.
        /// </returns>
        public static bool Modify (Guid id, byte state, string modifiedBy, string reason = null) {
            QueryOptions options;
            CacheScope.Process (out options);

            return Database.Execute (Approvals.modifyQuery, options, new [] { new global::System.Data.SqlClient.SqlParameter ("id", id), new global::System.Data.SqlClient.SqlParameter ("state", state), new global::System.Data.SqlClient.SqlParameter ("modified_by", (object)modifiedBy ?? DBNull.Value), new global::System.Data.SqlClient.SqlParameter ("reason", (object)reason ?? DBNull.Value) }) > 0;
        }

        /// <summary>
        /// Removes the specified Approval from the database.
        /// </summary>
        /// <param name="id">
        /// The id of the approval to remove.
        /// </param>
        /// <returns>
        /// <c>true</c> if the <see cref="Approval"/> was remove; <c>false</c> otherwise.
        /// </returns>
        public static bool Remove (Guid id) {
            QueryOptions options;
            CacheScope.Process (out options);

            return Database.Execute (Approvals.removeQuery, options, new [] { new global::System.Data.SqlClient.SqlParameter ("id", id) }) > 0;
        }

        static Approvals () {
            Approvals.getQuery = "GetApproval.sql";
            Approvals.listQuery = "ListApprovals.sql";
            Approvals.modifyQuery = "ModifyApproval.sql";
            Approvals.removeQuery = "RemoveApproval.sql";
        }
    }
}
