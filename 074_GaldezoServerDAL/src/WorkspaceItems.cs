using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;
using Microsoft.SqlServer.Server;

namespace Galdezo.Server.DAL
{
    public static class WorkspaceItems
    {
        private static readonly string CREATE = SQL.WorkspaceItems.Create;
        private static readonly string CANCEL = SQL.WorkspaceItems.Cancel;
        private static readonly string FIND = $@"{SQL.WorkspaceItems.Enum} {SQL.WorkspaceItems.Columns}, {SQL.WorkspaceItems.RowId} FROM {SQL.WorkspaceItems.Table}
    JOIN @Data map ON {SQL.WorkspaceItems.Table}.{SQL.WorkspaceItems.ShortcutID}
        = map.{SQL.UserShortcuts.Table}.{SQL.UserShortcuts.ID}
    JOIN {SQL.UserShortcuts.Table} ON map.{SQL.UserShortcuts.Table}.{SQL.UserShortcuts.ID}
        = {SQL.UserShortcuts.Table}.{SQL.UserShortcuts.ID}
    LEFT JOIN {SQL.ShortcutSnapshots.Table} ON {SQL.WorkspaceItems.Table}.{SQL.WorkspaceItems.SnapshotID}
        = {SQL.ShortcutSnapshots.Table}.{SQL.ShortcutSnapshots.ID};";
        private static readonly string UPDATE = SQL.WorkspaceItems.Update + FIND;
        private static readonly string MOVE = SQL.WorkspaceItems.Move;
        private static readonly string LAUNCH = SQL.WorkspaceItems.Launch;
        private static readonly string MODIFY = SQL.WorkspaceItems.Modify;
        private static readonly string DELETE = SQL.WorkspaceItems.Delete;
        private static readonly string RESET = SQL.WorkspaceItems.Reset;
        private static readonly string LIST = SQL.WorkspaceItems.List;
        private static readonly string CLEAN = SQL.WorkspaceItems.Clean;

        public static byte Request(Guid parent, ItemInput item, string reason)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            var sql = CREATE;
            var opts = options;
            var pars = new SqlParameter[]
            {
                new SqlParameter("@Parent", parent),
                new SqlParameter("@ID", item.ID),
                new SqlParameter("@Publish", item.Publish),
                new SqlParameter("@Approval", item.Approval),
                new SqlParameter("@Reason", reason ?? (object)global::System.DBNull.Value),
            };

            return Database.ExecuteScalar<byte>(sql, opts, pars);
        }

        public static bool Cancel(Guid parent, Guid id)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            return Database.Execute(CANCEL, options,
                new SqlParameter("@Parent", parent),
                new SqlParameter("@ID", id)) > 0;
        }

        public static IEnumerable<WorkspaceItem> Update(Guid parent, string identity,
            ICollection<ItemInput> items, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions query;
            CacheScope.Process(ref behavior, ref access, out query);

            using (var reader = Database.Query(UPDATE, QueryHint.Default, query,
                new SqlParameter("@Parent", parent),
                new SqlParameter("@Identity", identity),
                Data(items, "@Data")))
            {
                while (reader.Read())
                {
                    yield return ToObject(reader, parent, access);
                }
            }
        }

        public static IEnumerable<WorkspaceItem> List(Guid parent, string identity,
            ICollection<ItemInput> items, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions query;
            CacheScope.Process(ref behavior, ref access, out query);

            using (var reader = Database.Query(FIND, QueryHint.Default, query | QueryOptions.ReadOnly,
                new SqlParameter("@Parent", parent),
                new SqlParameter("@Identity", identity),
                Data(items, "@Data")))
            {
                while (reader.Read())
                {
                    yield return ToObject(reader, parent, access);
                }
            }
        }

        public static IEnumerable<WorkspaceItem> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions query;
            CacheScope.Process(ref behavior, ref access, out query);

            var options = query | QueryOptions.ReadOnly
                | (behavior >= CacheBehavior.Stale ? QueryOptions.None : default(QueryOptions));

            using (var reader = Database.Query(LIST, QueryHint.Default, options,
                new SqlParameter("@Parent", parent)))
            {
                while (reader.Read())
                {
                    yield return new WorkspaceItem(reader.GetGuid(0))
                    {
                        Shortcut = reader.GetString(1),
                        Parent = reader.GetGuid(2),
                        Snapshot = reader.IsDBNull(3) ? (Guid?)null : reader.GetGuid(3),
                        AltName = reader.IsDBNull(4) ? null : reader.GetString(4),
                        Position = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                        Favorite = reader.GetBoolean(6),
                        AutoLaunch = reader.GetBoolean(7),
                        LaunchCount = reader.GetInt32(8),
                        LastLaunch = reader.IsDBNull(9) ? (DateTime?)null : reader.GetDateTimeUtc(9)
                    };
                }
            }
        }

        private static SqlParameter Data(ICollection<ItemInput> items, string name = "@Data")
        {
            return new SqlParameter(name, SqlDbType.Structured)
            {
                Value = items.Count > 0 ? GetData(items) : null,
                TypeName = $"{nameof(Galdezo)}.{nameof(Server)}.ServerItem"
            };
        }

        private static readonly SqlMetaData[] LayoutData = new SqlMetaData[]
        {
            new SqlMetaData("ID", SqlDbType.UniqueIdentifier),
            new SqlMetaData("Shortcut", SqlDbType.VarChar, 50),
            new SqlMetaData("Publish", SqlDbType.TinyInt),
            new SqlMetaData("Approval", SqlDbType.Bit)
        };

        private static IEnumerable<SqlDataRecord> GetData(ICollection<ItemInput> items)
        {
            var record = new SqlDataRecord(LayoutData);

            foreach (var item in items)
            {
                record.SetGuid(0, item.ID);
                record.SetString(1, item.ShortcutID);
                record.SetByte(2, item.Publish);
                record.SetBoolean(3, item.Approval);

                yield return record;
            }
        }

        private static WorkspaceItem ToObject(SqlDataReader reader, Guid parent, CacheAccess access)
        {
            return new WorkspaceItem(reader.GetGuid(0))
            {
                Shortcut = reader.GetString(1),
                Parent = parent,
                Snapshot = reader.IsDBNull(2) ? (Guid?)null : reader.GetGuid(2),
                AltName = reader.IsDBNull(3) ? null : reader.GetString(3),
                Position = reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4),
                Favorite = reader.GetBoolean(5),
                AutoLaunch = reader.GetBoolean(6),
                Rating = reader.GetByte(7),
                PersonalRating = reader.IsDBNull(8) ? (byte?)null : reader.GetByte(8),
                State = reader.GetByte(9),
                LaunchCount = reader.GetInt32(10),
                LastLaunch = reader.IsDBNull(11) ? (DateTime?)null : reader.GetDateTimeUtc(11)
            }.InstanceSelf<WorkspaceItem>(access);
        }

        public static void Move(WorkspaceItem data, int position)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            if (Database.Execute(MOVE, options,
                new SqlParameter("@Parent", data.Parent),
                new SqlParameter("@ID", data.ID),
                new SqlParameter("@Shortcut", data.Shortcut),
                new SqlParameter("@Position", position)) == 0)
            {
                throw new DalUnexpectedException("StoredProcedureReturnedWithoutSuccess");
            }
        }

        public static void Modify(WorkspaceItem data)
        {
            var changed = data.Changed();

            if (changed.Count == 0)
            {
                return;
            }

            var query = new QueryBuilder(MODIFY,
                new SqlParameter("@ID", data.ID),
                new SqlParameter("@Shortcut", data.Shortcut),
                new SqlParameter("@Parent", data.Parent));

            if (changed.Contains(nameof(data.Favorite)))
            {
                query.AddValue(nameof(data.Favorite), data.Favorite);
            }

            if (changed.Contains(nameof(data.AutoLaunch)))
            {
                query.AddValue(nameof(data.AutoLaunch), data.AutoLaunch);
            }

            QueryOptions options;
            CacheScope.Process(out options);

            if (Database.Execute(query.ToString(), options, query.Parameters) == 0)
            {
                return;
            }

            data.Commit();
        }

        public static bool Rename(WorkspaceItem data, string name)
        {
            var query = new QueryBuilder(MODIFY,
                new SqlParameter("@ID", data.ID),
                new SqlParameter("@Shortcut", data.Shortcut),
                new SqlParameter("@Parent", data.Parent));

            query.AddValue(nameof(data.AltName), string.IsNullOrWhiteSpace(name) ? global::System.DBNull.Value : (object)name);

            QueryOptions options;
            CacheScope.Process(out options);

            return Database.Execute(query.ToString(), options, query.Parameters) > 0;
        }

        public static bool Launched(Guid parent, Guid id, Guid snapshot, DateTime? lastLaunch = null)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            return Database.Execute(LAUNCH, options,
                new SqlParameter("@ID", id),
                new SqlParameter("@Parent", parent),
                new SqlParameter("@Snapshot", snapshot),
                new SqlParameter("@LastLaunch", lastLaunch ?? (object)global::System.DBNull.Value)) > 0;
        }

        public static void DeferLaunched(Guid parent, Guid id, Guid snapshot, DateTime? lastLaunch = null)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            Database.DeferExecute(LAUNCH, options,
                new SqlParameter("@ID", id),
                new SqlParameter("@Parent", parent),
                new SqlParameter("@Snapshot", snapshot),
                new SqlParameter("@LastLaunch", lastLaunch ?? (object)global::System.DBNull.Value));
        }

        public static bool Launched(WorkspaceItem data, Guid snapshot, DateTime? lastLaunch = null)
        {
            return Launched(data.Parent, data.ID, snapshot, lastLaunch);
        }

        public static void DeferLaunched(WorkspaceItem data, Guid snapshot, DateTime? lastLaunch = null)
        {
            DeferLaunched(data.Parent, data.ID, snapshot, lastLaunch);
        }

        public static bool Remove(WorkspaceItem data)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            return Database.Execute(DELETE, options,
                new SqlParameter("@ID", data.ID),
                new SqlParameter("@Parent", data.Parent)) > 0;
        }

        public static bool Reset(Guid parent)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            return Database.Execute(RESET, options,
                new SqlParameter("@Parent", parent)) > 0;
        }

        public static int Clean()
        {
            QueryOptions options;
            CacheScope.Process(out options);

            return Database.Execute(CLEAN, options, 1800);
        }
    }
}
