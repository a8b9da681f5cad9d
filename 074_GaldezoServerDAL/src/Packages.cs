using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public static class Packages
    {
        private static long SynchronizerVersion;
        private static readonly CacheSynchronizer<Dictionary<Guid, Package>> Synchronizer = new CacheSynchronizer<Dictionary<Guid, Package>>(SynchronizeCallback);

        private static Dictionary<Guid, Package> GetDictionary(CacheBehavior behavior)
        {
            var value = CacheScope.Current?.Get<Dictionary<Guid, Package>>(Constants.CachePrefix + ".Packages", ref behavior, () => Synchronizer.Value(ref behavior));

            return value ?? Synchronizer.Value(behavior);
        }

        private static readonly string GetByIdQuery = "SELECT [ID],[Parent],[Icon],[Name],[Type],[Enabled],[DisplayName],[CreatedAt],[Web],[Offline],[Excerpt],[Description],[Notes],[Website],[Priority],[AutoLaunchable],[Featured],[Metadata],[DeletedAt],[DeletedBy],[Timestamp] FROM [Packages] WITH (NOLOCK) WHERE [ID]=@ID";
        private static readonly string GetByNameQuery = "SELECT [ID],[Parent],[Icon],[Name],[Type],[Enabled],[DisplayName],[CreatedAt],[Web],[Offline],[Excerpt],[Description],[Notes],[Website],[Priority],[AutoLaunchable],[Featured],[Metadata],[DeletedAt],[DeletedBy],[Timestamp] FROM [Packages] WITH (NOLOCK) WHERE [Parent]=@Parent AND [Name]=@Name";
        private static readonly string ListQuery = "SELECT [ID],[Parent],[Icon],[Name],[Type],[Enabled],[DisplayName],[CreatedAt],[Web],[Offline],[Excerpt],[Description],[Notes],[Website],[Priority],[AutoLaunchable],[Featured],[Metadata],[DeletedAt],[DeletedBy],[Timestamp] FROM [Packages] WITH (NOLOCK) WHERE [Parent]=@Parent";
        private static readonly string SynchronizeQuery = "SELECT CONVERT(bigint,COALESCE(MAX([SynchronizeMarker]),0)),CONVERT(bit,1) FROM [Packages];SELECT [ID],[Operation],[Parent],[Icon],[Name],[Type],[Enabled],[DisplayName],[CreatedAt],[Web],[Offline],[Excerpt],[Description],[Notes],[Website],[Priority],[AutoLaunchable],[Featured],[Metadata],[DeletedAt],[DeletedBy],[Timestamp] FROM [Packages] WITH (NOLOCK) WHERE [SynchronizeMarker]>=@SynchronizeMarker ORDER BY [SynchronizeMarker]";
        private static readonly string InsertQuery = "INSERT INTO [Packages]([ID],[Parent],[Icon],[Name],[Type],[Enabled],[DisplayName],[CreatedAt],[Web],[Offline],[Excerpt],[Description],[Notes],[Website],[Priority],[AutoLaunchable],[Featured],[Metadata],[DeletedAt],[DeletedBy]) VALUES (@ID, @Parent, @Icon, @Name, @Type, @Enabled, @DisplayName, GETUTCDATE(), @Web, @Offline, @Excerpt, @Description, @Notes, @Website, @Priority, @AutoLaunchable, @Featured, @Metadata, NULL, NULL);SELECT [CreatedAt] FROM [Packages] WHERE [ID]=@ID";
        private static readonly string UpdateQuery = "UPDATE [Packages] SET {0} WHERE [ID]=@ID";
        private static readonly string RestoreQuery = "UPDATE [Packages] SET [DeletedAt]=NULL, [DeletedBy]=NULL WHERE [ID]=@ID AND (@DeletedBy IS NULL OR [DeletedBy]=@DeletedBy)";
        private static readonly string DeleteQuery = "DELETE FROM [Packages] WHERE [ID]=@ID AND ([DeletedAt] IS NULL OR @Archive=0) AND (@DeletedBy IS NULL OR [DeletedBy]=@DeletedBy)";
        private static readonly string CleanPersonalQuery = "DELETE FROM [Packages] WHERE [Parent] IN (SELECT [Parent] FROM [Zones] WHERE [Type]=1 AND (DATEDIFF(hour, [Timestamp], GETUTCDATE())) >= 48)";
        private static readonly string CleanQuery = "DELETE FROM [Packages] WHERE DATEDIFF(hour, [Timestamp], GETUTCDATE()) >= @Hours AND (Parent=@ZoneID OR @ZoneID IS NULL)";

        public static void Add(Package data)
        {
            CacheScope.Process(out var queryOptions);

            try
            {
                var reader = Database.Query(InsertQuery, QueryHint.Default, queryOptions,
                    new SqlParameter("@ID", data.ID),
                    new SqlParameter("@Parent", data.Parent),
                    new SqlParameter("@Icon", data.Icon ?? (object)DBNull.Value),
                    new SqlParameter("@Name", data.Name),
                    new SqlParameter("@Type", data.Type),
                    new SqlParameter("@Enabled", data.Enabled),
                    new SqlParameter("@DisplayName", (object)data.DisplayName ?? DBNull.Value),
                    new SqlParameter("@Web", data.Web),
                    new SqlParameter("@Offline", data.Offline),
                    new SqlParameter("@Excerpt", (object)data.Excerpt ?? DBNull.Value),
                    new SqlParameter("@Description", (object)data.Description ?? DBNull.Value),
                    new SqlParameter("@Notes", (object)data.Notes ?? DBNull.Value),
                    new SqlParameter("@Website", (object)data.Website ?? DBNull.Value),
                    new SqlParameter("@Priority", data.Priority),
                    new SqlParameter("@AutoLaunchable", data.AutoLaunchable),
                    new SqlParameter("@Featured", data.Featured),
                    new SqlParameter("@Metadata", (object)data.Metadata ?? DBNull.Value));
                using (reader)
                {
                    if (!reader.Read())
                    {
                        throw new DalUnexpectedException();
                    }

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

        public static Package Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access, out var queryOptions);
            if (behavior == CacheBehavior.Bypass)
            {
                using (var reader = Database.Query(GetByIdQuery, QueryHint.Default, queryOptions | QueryOptions.None, new SqlParameter("@ID", id)))
                {
                    if (reader.Read())
                    {
                        return ReadRow(reader, access);
                    }

                    return null;
                }
            }

            if (GetDictionary(behavior).TryGetValue(id, out var value))
            {
                return value.Instance<Package>(access);
            }

            return null;
        }

        public static Package Get(Guid parent, string name, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access, out var queryOptions);
            if (behavior == CacheBehavior.Bypass)
            {
                using (var reader = Database.Query(GetByNameQuery, QueryHint.Default, queryOptions | QueryOptions.None, new SqlParameter("@Parent", parent), new SqlParameter("@Name", name)))
                {
                    if (reader.Read())
                    {
                        return ReadRow(reader, access);
                    }
                }
            }
            else
            {
                foreach (var item in GetDictionary(behavior))
                {
                    if (parent != item.Value.Parent)
                    {
                        continue;
                    }

                    if (item.Value.DeletedAt == null && name.Equals(item.Value.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return item.Value.Instance<Package>(access);
                    }
                }
            }

            return null;
        }

        public static IEnumerable<Package> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access, out var queryOptions);
            if (behavior == CacheBehavior.Bypass)
            {
                using (var reader = Database.Query(ListQuery, QueryHint.Default, queryOptions | QueryOptions.None, new SqlParameter("@Parent", parent)))
                {
                    while (reader.Read())
                    {
                        yield return ReadRow(reader, access);
                    }
                }
            }
            else
            {
                foreach (var item in GetDictionary(behavior).Values)
                {
                    if (parent != item.Parent)
                    {
                        continue;
                    }

                    yield return item.Instance<Package>(access);
                }
            }
        }

        private static Package ReadRow(SqlDataReader reader, CacheAccess access)
        {
            var data = new Package(reader.GetGuid(0))
            {
                Parent = reader.GetGuid(1),
                Icon = reader.IsDBNull(2) ? default(Guid?) : reader.GetGuid(2),
                Name = reader.GetString(3),
                Type = reader.GetString(4),
                Enabled = reader.GetBoolean(5),
                DisplayName = reader.IsDBNull(6) ? null : reader.GetString(6),
                CreatedAt = reader.GetDateTimeUtc(7),
                Web = reader.GetBoolean(8),
                Offline = reader.GetBoolean(9),
                Excerpt = reader.IsDBNull(10) ? null : reader.GetString(10),
                Description = reader.IsDBNull(11) ? null : reader.GetString(11),
                Notes = reader.IsDBNull(12) ? null : reader.GetString(12),
                Website = reader.IsDBNull(13) ? null : reader.GetString(13),
                Priority = reader.GetInt32(14),
                AutoLaunchable = reader.GetBoolean(15),
                Featured = reader.GetBoolean(16),
                Metadata = reader.IsDBNull(17) ? null : reader.GetString(17),
                DeletedAt = reader.IsDBNull(18) ? default(DateTime?) : reader.GetDateTimeUtc(18),
                DeletedBy = reader.IsDBNull(19) ? null : reader.GetString(19),
                ObjectVersion = reader.GetTimestamp(20)
            };
            return data.InstanceSelf<Package>(access);
        }

        private static Dictionary<Guid, Package> SynchronizeCallback(object state, Dictionary<Guid, Package> value)
        {
            SqlDataReader reader;

            CacheScope.Process(out var queryOptions);

            using (reader = Database.Query(SynchronizeQuery, QueryHint.Default, (queryOptions | QueryOptions.None | QueryOptions.ReadOnly) & ~QueryOptions.None,
                new SqlParameter("@SynchronizeMarker", value != null ? SynchronizerVersion : 0)))
            {
                if (!reader.Read())
                {
                    throw new DalUnexpectedException("Synchronization failed: no version was returned.");
                }

                SynchronizerVersion = reader.GetInt64(0);

                var refresh = reader.GetBoolean(1) && value != null;
                if (!reader.NextResult())
                {
                    SynchronizerVersion = 0;

                    throw new DalUnexpectedException("Synchronization failed: no data block was returned.");
                }

                var counter = 0;
                while (reader.Read())
                {
                    if (++counter == 1)
                    {
                        value = refresh ? new Dictionary<Guid, Package>(value) : new Dictionary<Guid, Package>(value?.Count ?? 0);
                    }

                    var id = reader.GetGuid(0);
                    switch (reader.GetString(1)[0])
                    {
                        case 'I':
                        case 'U':
                            value[id] = new Package(id)
                            {
                                Parent = reader.GetGuid(2),
                                Icon = reader.IsDBNull(3) ? default(Guid?) : reader.GetGuid(3),
                                Name = reader.GetString(4),
                                Type = reader.GetString(5),
                                Enabled = reader.GetBoolean(6),
                                DisplayName = reader.IsDBNull(7) ? null : reader.GetString(7),
                                CreatedAt = reader.GetDateTimeUtc(8),
                                Web = reader.GetBoolean(9),
                                Offline = reader.GetBoolean(10),
                                Excerpt = reader.IsDBNull(11) ? null : reader.GetString(11),
                                Description = reader.IsDBNull(12) ? null : reader.GetString(12),
                                Notes = reader.IsDBNull(13) ? null : reader.GetString(13),
                                Website = reader.IsDBNull(14) ? null : reader.GetString(14),
                                Priority = reader.GetInt32(15),
                                AutoLaunchable = reader.GetBoolean(16),
                                Featured = reader.GetBoolean(17),
                                Metadata = reader.IsDBNull(18) ? null : reader.GetString(18),
                                DeletedAt = reader.IsDBNull(19) ? default(DateTime?) : reader.GetDateTimeUtc(19),
                                DeletedBy = reader.IsDBNull(20) ? null : reader.GetString(20),
                                ObjectVersion = reader.GetTimestamp(21)
                            };

                            break;
                        default:
                            value.Remove(id);

                            break;
                    }
                }

                if (counter == 0 && !refresh)
                {
                    value = new Dictionary<Guid, Package>();
                }
            }

            return value;
        }

        public static void Modify(Package data)
        {
            var names = data.Changed();
            if (names.Count == 0)
            {
                return;
            }

            var builder = new QueryBuilder(UpdateQuery, new SqlParameter("@ID", data.ID));
            if (names.Contains("Parent"))
            {
                builder.AddValue("Parent", data.Parent);
            }

            if (names.Contains("Icon"))
            {
                builder.AddValue("Icon", data.Icon ?? (object)DBNull.Value);
            }

            if (names.Contains("Name"))
            {
                builder.AddValue("Name", data.Name);
            }

            if (names.Contains("Type"))
            {
                builder.AddValue("Type", data.Type);
            }

            if (names.Contains("Enabled"))
            {
                builder.AddValue("Enabled", data.Enabled);
            }

            if (names.Contains("DisplayName"))
            {
                builder.AddValue("DisplayName", data.DisplayName ?? (object)DBNull.Value);
            }

            if (names.Contains("Web"))
            {
                builder.AddValue("Web", data.Web);
            }

            if (names.Contains("Offline"))
            {
                builder.AddValue("Offline", data.Offline);
            }

            if (names.Contains("Excerpt"))
            {
                builder.AddValue("Excerpt", data.Excerpt ?? (object)DBNull.Value);
            }

            if (names.Contains("Description"))
            {
                builder.AddValue("Description", data.Description ?? (object)DBNull.Value);
            }

            if (names.Contains("Notes"))
            {
                builder.AddValue("Notes", data.Notes ?? (object)DBNull.Value);
            }

            if (names.Contains("Website"))
            {
                builder.AddValue("Website", data.Website ?? (object)DBNull.Value);
            }

            if (names.Contains("Priority"))
            {
                builder.AddValue("Priority", data.Priority);
            }

            if (names.Contains("AutoLaunchable"))
            {
                builder.AddValue("AutoLaunchable", data.AutoLaunchable);
            }

            if (names.Contains("Featured"))
            {
                builder.AddValue("Featured", data.Featured);
            }

            if (names.Contains("Metadata"))
            {
                builder.AddValue("Metadata", data.Metadata ?? (object)DBNull.Value);
            }

            CacheScope.Process(out var queryOptions);
            if (Database.Execute(builder.ToString(), queryOptions, builder.Parameters) == 0)
            {
                return;
            }

            data.Commit();
        }

        public static void Restore(Guid id, string name = null)
        {
            CacheScope.Process(out var queryOptions);
            Database.Execute(RestoreQuery, queryOptions, new SqlParameter("@ID", id), new SqlParameter("@DeletedBy", (object)name ?? DBNull.Value));
        }

        public static bool Remove(Guid id, bool archive = false, string identity = null)
        {
            CacheScope.Process(out var queryOptions);

            return Database.Execute(DeleteQuery, queryOptions, new SqlParameter("@ID", id), new SqlParameter("@Archive", archive), new SqlParameter("@DeletedBy", (object)identity ?? DBNull.Value)) > 0;
        }

        public static int CleanPersonal()
        {
            CacheScope.Process(out var queryOptions);

            return Database.Execute(CleanPersonalQuery, queryOptions, 900);
        }

        public static int Clean(int hours, Guid? zoneId = null)
        {
            CacheScope.Process(out var queryOptions);

            return Database.Execute(CleanQuery, queryOptions, 900, new SqlParameter("@Hours", hours), new SqlParameter("@ZoneID", (object)zoneId ?? DBNull.Value));
        }
    }
}
