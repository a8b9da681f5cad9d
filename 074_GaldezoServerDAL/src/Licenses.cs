using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	/// <summary>Data Access Layer for <see cref="Licenses"/> data.</summary>
    public static class Licenses
    {
        private static long ObjectVersion = 0;
        private static readonly CacheSynchronizer<Dictionary<Guid, License>> Synchronizer = new CacheSynchronizer<Dictionary<Guid, License>>(Synchronize);

        #region [ SQL Commands ]

        private static readonly string InsertCommand = "INSERT INTO dbo.[Licenses] ([ID], [Parent], [Name], [Type], [Unit], [Count], [Cost], [Enforce], [LicenseKey], [Description]) VALUES (@ID, @Parent, @Name, @Type, @Unit, @Count, @Cost, @Enforce, @LicenseKey, @Description);";
        private static readonly string SelectCommand = "SELECT * FROM dbo.[Licenses] WHERE [ID] = @ID;";
        private static readonly string ListCommand = "SELECT * FROM dbo.[Licenses] WHERE [Parent] = @Parent;";
        private static readonly string SynchronizeCommand = @"SELECT CHANGE_TRACKING_CURRENT_VERSION(), CAST(CASE WHEN CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'dbo.[Licenses]')) <= @ObjectVersion THEN 1 ELSE 0 END AS bit);
SELECT C.[ID], C.[TransactionType], C.[Parent], C.[Name], C.[Type], C.[Unit], C.[Count], C.[Cost], C.[Enforce], C.[LicenseKey], C.[Description], C.[ObjectVersion] FROM CHANGETABLE(CHANGES dbo.[Licenses], @ObjectVersion) C;";
        private static readonly string UpdateCommand = "UPDATE dbo.[Licenses] SET {0} WHERE [ID] = @ID;";
        private static readonly string DeleteCommand = "DELETE FROM dbo.[Licenses] WHERE [ID] = @ID;";

        #endregion

        #region [ CRUD Operations ]

        /// <summary>Adds a new instance of <see cref="License"/> to the data store.</summary>
        /// <param name="data">The <see cref="License"/> to add into data store.</param>
        public static void Add(License data)
        {
            QueryOptions options;

            CacheScope.Process(out options);

            Database.Execute(InsertCommand, options, new SqlParameter("@ID", data.ID), new SqlParameter("@Parent", data.Parent), new SqlParameter("@Name", data.Name), new SqlParameter("@Type", data.Type), new SqlParameter("@Unit", data.Unit), new SqlParameter("@Count", data.Count), new SqlParameter("@Cost", data.Cost), new SqlParameter("@Enforce", data.Enforce), new SqlParameter("@LicenseKey", (object)data.LicenseKey ?? DBNull.Value), new SqlParameter("@Description", (object)data.Description ?? DBNull.Value));

            data.ObjectVersion = 0;
            data.Commit();
        }

        /// <summary>Gets an instance of <see cref="License"/> from the data store.</summary>
        /// <param name="id"><see cref="Guid"/> of the <see cref="License"/> to get from data store.</param>
        /// <param name="behavior">Defines cache management behavior.</param>
        /// <param name="access">Defines access behavior of the <see cref="License"/> retrieved from the data store, if requested.</param>
        /// <returns>Instance of <see cref="License"/> if found; otherwise, null.</returns>
        public static License Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            CacheScope.Process(ref behavior, ref access, out options);

            if (behavior == CacheBehavior.Bypass)
            {
                using (SqlDataReader reader = Database.Query(SelectCommand, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("@ID", id)))
                {
                    if (reader.Read())
                        return InstanceInternal(reader, access);
                }

                return null;
            }

            Dictionary<Guid, License> cachedRecords = CacheMap(behavior);

            License item;

            if (cachedRecords.TryGetValue(id, out item))
                return item.Instance<License>(access);

            return null;
        }
        /// <summary>Gets all <see cref="License"/> from the data store for given parent reference.</summary>
        /// <param name="parent"><see cref="Guid"/> of the parent ID to get all <see cref="License"/> from data store.</param>
        /// <param name="behavior">Defines cache management behavior.</param>
        /// <param name="access">Defines access behavior of the <see cref="License"/> retrieved from the data store, if requested.</param>
        /// <returns>An enumeration of <see cref="License"/> objects.</returns>
        public static IEnumerable<License> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            CacheScope.Process(ref behavior, ref access, out options);

            if (behavior == CacheBehavior.Bypass)
            {
                SqlDataReader reader = Database.Query(ListCommand, QueryHint.Default, options | QueryOptions.None, new SqlParameter("@Parent", parent));

                try
                {
                    while (reader.Read())
                        yield return InstanceInternal(reader, access);
                }
                finally
                {
                    reader?.Dispose();
                }
            }
            else
            {
                foreach (License item in CacheMap(behavior).Values)
                {
                    if (parent.Equals(item.Parent))
                        yield return item.Instance<License>(access);
                }
            }
        }

        private static License InstanceInternal(SqlDataReader reader, CacheAccess access)
        {
            return new License(reader.GetGuid(0))
            {
                // Table
                Parent = reader.GetGuid(1),
                Name = reader.GetString(2),
                Type = reader.GetByte(3),
                Unit = reader.GetByte(4),
                Count = reader.GetInt32(5),
                Cost = reader.GetString(6),
                Enforce = reader.GetBoolean(7),
                LicenseKey = !reader.IsDBNull(8) ? reader.GetString(8) : null,
                Description = !reader.IsDBNull(9) ? reader.GetString(9) : null,
                // Versioning
                ObjectVersion = reader.GetTimestamp(10)
            }.InstanceSelf<License>(access);
        }

        private static Dictionary<Guid, License> Synchronize(object userState, Dictionary<Guid, License> cachedRecords)
        {
            QueryOptions options;

            CacheScope.Process(out options);

            SqlDataReader reader = Database.Query(SynchronizeCommand, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@ObjectVersion", cachedRecords != null ? ObjectVersion : 0));

            try
            {
                // Record 1: Latest version number record.
                if (!reader.Read())
                    throw new DalUnexpectedException("Failed to retrieve latest version number record.");

                ObjectVersion = reader.GetInt64(0);

                // Record 2: Determines if merge or replace is needed.
                bool merge = reader.GetBoolean(1) && cachedRecords != null;

                // Record 3: Change set.
                if (!reader.NextResult())
                {
                    ObjectVersion = 0;
                    throw new DalUnexpectedException("Failed to retrieve change set.");
                }

                int recordCount = 0;

                while (reader.Read())
                {
                    if (recordCount++ == 0)
                        cachedRecords = merge ? new Dictionary<Guid, License>(cachedRecords) : new Dictionary<Guid, License>(cachedRecords?.Count ?? 0);

                    // Lets first switch on Guid since this can be unique in the change set
                    Guid sourceKey = reader.GetGuid(0);

                    // Switch on transaction type to apply the proper merge procedure
                    switch (reader.GetString(1)[0])
                    {
                        case 'I':
                        case 'U':
                            cachedRecords[sourceKey] = new License(sourceKey)
                            {
                                // Table
                                Parent = reader.GetGuid(2),
                                Name = reader.GetString(3),
                                Type = reader.GetByte(4),
                                Unit = reader.GetByte(5),
                                Count = reader.GetInt32(6),
                                Cost = reader.GetString(7),
                                Enforce = reader.GetBoolean(8),
                                LicenseKey = !reader.IsDBNull(9) ? reader.GetString(9) : null,
                                Description = !reader.IsDBNull(10) ? reader.GetString(10) : null,
                                // Versioning
                                ObjectVersion = reader.GetTimestamp(11)
                            };

                            break;
                        case 'D':
                        default:
                            cachedRecords.Remove(sourceKey);
                            break;
                    }
                }

                if (recordCount == 0 && !merge)
                    cachedRecords = new Dictionary<Guid, License>(); // Source did not return any changes - set empty item source
            }
            finally
            {
                reader?.Dispose();
            }

            return cachedRecords;
        }

        private static Dictionary<Guid, License> CacheMap(CacheBehavior behavior)
        {
            Dictionary<Guid, License> cachedRecords = CacheScope.Current?.Get<Dictionary<Guid, License>>(typeof(Licenses).FullName, ref behavior, () => Synchronizer.Value(ref behavior));

            if (cachedRecords != null)
                return cachedRecords;

            return Synchronizer.Value(behavior);
        }

        /// <summary>Updates an existing instance of <see cref="License"/> within the data store.</summary>
        /// <param name="data">The <see cref="License"/> to update within the data store.</param>
        public static void Modify(License data)
        {
            ICollection<string> changes = data.Changed();

            if (changes.Count == 0)
                return;

            QueryBuilder modify = new QueryBuilder(UpdateCommand, new SqlParameter("@ID", data.ID));

            if (changes.Contains("Name")) modify.AddValue("Name", data.Name);
            if (changes.Contains("Type")) modify.AddValue("Type", data.Type);
            if (changes.Contains("Unit")) modify.AddValue("Unit", data.Unit);
            if (changes.Contains("Count")) modify.AddValue("Count", data.Count);
            if (changes.Contains("Cost")) modify.AddValue("Cost", data.Cost);
            if (changes.Contains("Enforce")) modify.AddValue("Enforce", data.Enforce);
            if (changes.Contains("LicenseKey")) modify.AddValue("LicenseKey", (object)data.LicenseKey ?? DBNull.Value);
            if (changes.Contains("Description")) modify.AddValue("Description", (object)data.Description ?? DBNull.Value);

            QueryOptions options;

            CacheScope.Process(out options);

            if (Database.Execute(modify.ToString(), options, modify.Parameters) == 0)
                return;

            data.Commit();
        }

        /// <summary>Removes an existing instance of <see cref="License"/> from the data store.</summary>
        /// <param name="id"><see cref="Guid"/> of the <see cref="License"/> to delete from the data store.</param>
        public static bool Remove(Guid id)
        {
            QueryOptions options;

            CacheScope.Process(out options);

            return Database.Execute(DeleteCommand, options, new SqlParameter("@ID", id)) > 0;
        }

        #endregion
    }
}
