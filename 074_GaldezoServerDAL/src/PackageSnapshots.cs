using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using static Galdezo.DAL.CacheScope;

#pragma warning restore 1591

namespace Galdezo.Server.DAL
{
    public static partial class PackageSnapshots
    {
        private static readonly string SQL_QUERY_GET_ALL_CHECKSUM = Resources.GetString(Resources.package_snapshots_sql_query_get_all_checksum);

        private static readonly string SQL_QUERY_GET_ALL_CHANGES = Resources.GetString(Resources.package_snapshots_sql_query_get_all_changes);

        private static readonly string SQL_QUERY_LIST = Resources.GetString(Resources.package_snapshots_sql_query_list);

        private static readonly string SQL_QUERY_GET = Resources.GetString(Resources.package_snapshots_sql_query_get);

        private static readonly string SQL_QUERY_INSERT = Resources.GetString(Resources.package_snapshots_sql_query_insert);

        private static readonly string SQL_QUERY_UPDATE = Resources.GetString(Resources.package_snapshots_sql_query_update);

        private static readonly string SQL_QUERY_PUBLISH = Resources.GetString(Resources.package_snapshots_sql_query_publish);

        private static readonly string SQL_QUERY_ARCHIVE = Resources.GetString(Resources.package_snapshots_sql_query_archive);

        private static readonly string SQL_QUERY_VERIFY = Resources.GetString(Resources.package_snapshots_sql_query_verify);

        private static readonly string SQL_QUERY_DELETE = Resources.GetString(Resources.package_snapshots_sql_query_delete);

        private static readonly string SQL_QUERY_CLEAN_PERSONAL = Resources.GetString(Resources.package_snapshots_sql_query_clean_personal);

        private static readonly string SQL_QUERY_CLEAN = Resources.GetString(Resources.package_snapshots_sql_query_clean);

        private static readonly string SQL_QUERY_CLONE = Resources.GetString(Resources.package_snapshots_sql_query_clone);

        private static readonly string SQL_QUERY_TOUCH = Resources.GetString(Resources.package_snapshots_sql_query_touch);

        private static long checksum;

        private static readonly CacheSynchronizer<Dictionary<Guid, PackageSnapshot>> synchronizer = new CacheSynchronizer<Dictionary<Guid, PackageSnapshot>>(All);

        private static Dictionary<Guid, PackageSnapshot> All(CacheBehavior behavior)
        {
            return CacheScope.Current?.Get(
                $"{typeof(Galdezo.Server.DAL.PackageSnapshots).FullName}:all", ref behavior, () =>
                {
                    Process(out QueryOptions options);

                    using (SqlDataReader reader = Database.Query(SQL_QUERY_GET_ALL_CHECKSUM, QueryHint.Default, options))
                    {
                        if (!reader.Read())
                            throw new DalUnexpectedException();

                        checksum = reader.GetInt64(0);
                    }

                    return All(checksum, null);
                }) ?? synchronizer.Value(behavior);
        }

        public static void Add(
            PackageSnapshot data)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            try
            {
                using (SqlDataReader reader = Database.Query(
                    SQL_QUERY_INSERT,
                    QueryHint.Default,
                    options,
                    new SqlParameter("@id"        , data.ID),
                    new SqlParameter("@parent"    , data.Parent),
                    new SqlParameter("@name"      , (object)data.Name        ?? DBNull.Value),
                    new SqlParameter("@type"      , data.Type),
                    new SqlParameter("@created_by", (object)data.CreatedBy   ?? DBNull.Value),
                    new SqlParameter("@age_limit" , (object)data.Description ?? DBNull.Value)
                    ))
                {
                    if (!reader.Read())
                        throw new DalUnexpectedException();

                    data.CreatedAt = reader.GetDateTimeUtc(0);
                }
            }
            catch (SqlException exception)
            {
                throw Database.RaiseException(exception);
            }

            data.ObjectVersion = 0;
            data.Commit();
        }

        public static PackageSnapshot Get(
            Guid id,
            CacheBehavior behavior,
            CacheAccess access)
        {
            QueryOptions options;

            do Process(ref behavior, ref access, out options);
            while (false);

            if (behavior == CacheBehavior.Bypass)
            {
                using (SqlDataReader reader = Database.Query(
                    SQL_QUERY_GET,
                    QueryHint.Default,
                    options | QueryOptions.None,
                    new SqlParameter("@id", id)
                    ))
                {
                    if (reader.Read())
                        return Read(reader, access);
                }
            }
            else if (All(behavior)
                .TryGetValue(
                    id,
                    out PackageSnapshot
                        snapshot
                    ))
                return snapshot.Instance<PackageSnapshot>(access);

            return null;
        }

        public static IEnumerable<PackageSnapshot> List(
            Guid parent,
            CacheBehavior behavior,
            CacheAccess access)
        {
            if (parent.Equals(GaldezoMember.UnknownUniqueId))
                yield break;

            foreach (PackageSnapshot snapshot in All(behavior)
                .Values
                .Where(x => x.Parent == parent))
                yield return snapshot.Instance<PackageSnapshot>(access);
        }

        private static PackageSnapshot Read(
            SqlDataReader reader,
            CacheAccess access)
        {
            PackageSnapshot result = new PackageSnapshot(reader.GetGuid(0))
            {
                Parent     = reader.GetGuid(1),
                Name       = !reader.IsDBNull(2) ? reader.GetString (2) : null,
                Type       =  reader.GetByte   (3),
                CreatedBy  = !reader.IsDBNull(4) ? reader.GetString (4) : null,
                CreatedAt  = reader.GetDateTimeUtc (5),
                ModifiedBy = !reader.IsDBNull(6) ? reader.GetString (6) : null,
                ModifiedAt =  reader.IsDBNull(7) ? default(DateTime?)   :  reader.GetDateTimeUtc (7),
                Version    =  reader.GetInt32  (8),
                PendingChanges = reader.GetBoolean(9),
                Description= !reader.IsDBNull(10) ? reader.GetString(10) : null,
                ObjectVersion = reader.GetTimestamp(11)
            };

            return result.InstanceSelf<PackageSnapshot>(access);
        }

        private static Dictionary<Guid, PackageSnapshot> All(
            object ignore,
            Dictionary<Guid, PackageSnapshot> data)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            using (SqlDataReader reader = Database.Query(
                SQL_QUERY_GET_ALL_CHANGES,
                QueryHint.Default,
                (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None,
                new SqlParameter("@checksum", data == null ? 0 : checksum)
                ))
            {
                if (!reader.Read())
                    throw new DalUnexpectedException("No checksum data.");

                checksum = reader.GetInt64(0);

                bool reset = reader.GetBoolean(1) && data != null;

                if (!reader.NextResult())
                {
                    checksum = 0;

                    throw new DalUnexpectedException("No table metadata.");
                };

                int rows = 0;

                while (reader.Read())
                {
                    if (rows++ == 0)
                        data = reset
                            ? new Dictionary<Guid, PackageSnapshot>   (data)
                            : new Dictionary<Guid, PackageSnapshot>((data == null) ? 0 : data.Count);

                    Guid id = reader.GetGuid(0);

                    switch (reader.GetString(1)[0])
                    {
                        case 'D':
                        default: data.Remove(id); break;

                        case 'I':
                        case 'U': data[id] = new PackageSnapshot(id)
                        {
                            Parent     = reader.GetGuid(2),
                            Name       = !reader.IsDBNull(3) ? reader.GetString (3) : null,
                            Type       =  reader.GetByte   (4),
                            CreatedBy  = !reader.IsDBNull(5) ? reader.GetString (5) : null,
                            CreatedAt  = reader.GetDateTimeUtc (6),
                            ModifiedBy = !reader.IsDBNull(7) ? reader.GetString (7) : null,
                            ModifiedAt =  reader.IsDBNull(8) ? default(DateTime?)   :  reader.GetDateTimeUtc (8),
                            Version    =  reader.GetInt32  (9),
                            PendingChanges = reader.GetBoolean(10),
                            Description= !reader.IsDBNull(11) ? reader.GetString(11) : null,
                            ObjectVersion = reader.GetTimestamp(12)
                        }; break;
                    }
                }

                if (rows == 0 && !reset)
                    return new Dictionary<Guid, PackageSnapshot>();
            }

            return data;
        }

        public static void Modify(
            PackageSnapshot data)
        {
            ICollection<string> changes = data.Changed(
                nameof(PackageSnapshot.Name),           nameof(PackageSnapshot.Type),
                nameof(PackageSnapshot.CreatedBy),      nameof(PackageSnapshot.Description)
                );

            if (changes.Count == 0)
                return;

            QueryBuilder builder = new QueryBuilder(
                SQL_QUERY_UPDATE,
                new SqlParameter("@id", data.ID)
                );

            if (changes.Contains(nameof(PackageSnapshot.Name)))
                builder.AddValue(nameof(PackageSnapshot.Name), (object)data.Name ?? DBNull.Value);

            if (changes.Contains(nameof(PackageSnapshot.Type)))
                builder.AddValue(nameof(PackageSnapshot.Type), data.Type);

            if (changes.Contains(nameof(PackageSnapshot.CreatedBy)))
                builder.AddValue(nameof(PackageSnapshot.CreatedBy), (object)data.CreatedBy ?? DBNull.Value);

            if (changes.Contains(nameof(PackageSnapshot.CreatedAt)))
                builder.AddValue(nameof(PackageSnapshot.CreatedAt), data.CreatedAt);

            if (changes.Contains(nameof(PackageSnapshot.Description)))
                builder.AddValue(nameof(PackageSnapshot.Description), (object)data.Description ?? DBNull.Value);

            QueryOptions options;

            Process(out options);

            if (Database.Execute(builder.ToString(), options, builder.Parameters) != 0)
                data.Commit();
        }

        public static Guid Publish(
            Guid       id,
            int        type,
            string createdBy,
            string name        = null,
            string description = null)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            return Database.ExecuteScalar<Guid>(
                SQL_QUERY_PUBLISH,
                options,
                new SqlParameter("@id"        , id),
                new SqlParameter("@type"      , type),
                new SqlParameter("@created_by", (object)createdBy   ?? DBNull.Value), 
                new SqlParameter("@name"      , (object)name        ?? DBNull.Value), 
                new SqlParameter("@age_limit" , (object)description ?? DBNull.Value) 
                );
        }

        public static bool Archive(
            Guid id)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            return Database.Execute(
                SQL_QUERY_ARCHIVE,
                options,
                new SqlParameter("@id", id)
                ) > 0;
        }

        public static Guid Clone(
            Guid       snapshot,
            Guid       package,
            string name,
            string createdBy,
            byte       snapshotType,
            Guid?      target = null,
            string type   = null)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            return Database.ExecuteScalar<Guid>(
                SQL_QUERY_CLONE,
                options,
                new SqlParameter("@id"        , SequentialGuid.NewGuid()),
                new SqlParameter("@zone_id"   , SequentialGuid.NewGuid()),
                new SqlParameter("@name"      , name),
                new SqlParameter("@type"      , snapshotType),
                new SqlParameter("@created_by", (object)createdBy ?? DBNull.Value),
                new SqlParameter("@zone_model", (object)target    ?? DBNull.Value),
                new SqlParameter("@snapshot"  , snapshot),
                new SqlParameter("@package"   , package),
                new SqlParameter("@age_limit" , (object)type      ?? DBNull.Value)
                );
        }

        public static byte Verify(
            Guid id)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            return Database.ExecuteScalar<Byte>(
                SQL_QUERY_VERIFY,
                options | QueryOptions.None,
                new SqlParameter("@id", id)
                );
        }

        public static bool Remove(
            Guid id)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            return Database.Execute(SQL_QUERY_DELETE, options, new SqlParameter("@id", id)) > 0;
        }

        public static int CleanPersonal()
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            return Database.Execute(
                SQL_QUERY_CLEAN_PERSONAL,
                options,
                900);
        }

        public static int Clean(
            int hours,
            int minimum  = 0, Guid?
            zoneId  = null)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            return Database.Execute(
                SQL_QUERY_CLEAN,
                options,
                900,
                new SqlParameter("@hours"    , hours),
                new SqlParameter("@minimum"  , minimum),
                new SqlParameter("@zone_id"  , (object)zoneId ?? DBNull.Value)
                );
        }

        public static DateTime? Touch(
            Guid id,
            string modifiedBy)
        {
            QueryOptions options;

            do Process(out options);
            while (false);

            try
            {
                return Database.ExecuteScalar   <DateTime>(
                    SQL_QUERY_TOUCH,
                    options,
                    new SqlParameter("@id", id),
                    new SqlParameter("@modified_by", (object)modifiedBy ?? DBNull.Value)
                    );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The member id that stands for no real entity.</summary>
        private static class GaldezoMember
        {
            internal static readonly Guid UnknownUniqueId = Guid.Empty;
        }
    }
}
