/*
 * Provides data access for device collections, a tree of named entries keyed by Guid with a parent
 * Guid, backed by the tblDeviceCollection table. Reads can either go straight to SQL or be
 * answered from an in-memory dictionary held by a CacheSynchronizer, which rebuilds or patches
 * that dictionary through Synchronize using a row version kept in a static field. Writes (Add,
 * Modify, Remove) run SQL directly and do not touch the cached dictionary. Each public method
 * first calls CacheScope.Process to obtain the QueryOptions and, for reads, the effective behavior
 * and access.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public static class DeviceCollections
	{
		/// <summary>
		/// Last row version seen by Synchronize; it is shared by all callers and is only sent to
		/// SQL when a cached dictionary already exists, otherwise 0 is sent.
		/// </summary>
		private static long rowVersion;
		/// <summary>
		/// Hands Synchronize to the synchronizer as the callback that produces each new dictionary
		/// from the previous one.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<Guid, DeviceCollection>> cache = new CacheSynchronizer<Dictionary<Guid, DeviceCollection>>(Synchronize);

		private static readonly string insertQuery = @"
            SELECT  [CollectionID],
                    [Parent],
                    [Name],
                    [Description],
                    [@RowVersion]
            FROM    [dbo].[tblDeviceCollection]
            WHERE   [CollectionID] = @CollectionID..";

		private static readonly string selectByIdQuery = @"
            SELECT  [CollectionID],
                    [Parent],
                    [Name],
                    [Description],
                    [@RowVersion]
            FROM    [dbo].[tblDeviceCollection]
            WHERE   [CollectionID] = @CollectionID..";

		private static readonly string selectByNameQuery = @"
            SELECT  [CollectionID],
                    [Parent],
                    [Name],
                    [Description],
                    [@RowVersion]
            FROM    [dbo].[tblDeviceCollection]
            WHERE   [Parent] = @Parent AND [Name] = @Name..";

		private static readonly string selectByParentQuery = @"
            SELECT  [CollectionID],
                    [Parent],
                    [Name],
                    [Description],
                    [@RowVersion]
            FROM    [dbo].[tblDeviceCollection]
            WHERE   [Parent] = @Parent..";

		private static readonly string synchronizeQuery = @"
            DECLARE @RowVersion BIGINT;

            SELECT @RowVersion = CONVERT(BIGINT, MIN([I].[RowVersion]))
            FROM    [dbo].[tblSyncLog] AS [I]
            WHERE   [I].[RowVersion] > @RowVersion AND
                    [I].[TableName] = 'tblDeviceCollection' AND
                    [I].[Action] IN ('I', 'U', 'D');

            SELECT  'InitialSync' AS [ResultSet],
                    @RowVersion,
                    CASE CONVERT(BIT, (SELECT TOP 1 1 FROM [tblSyncLog] WHERE [RowVersion] > COALESCE(@RowVersion, 0)))
                        WHEN 1 THEN 1
                        ELSE 0
                    END;

            SELECT  [CollectionID],
                    [Parent],
                    [Name],
                    [Description],
                    [RowVersion]
            FROM    [dbo].[tblDeviceCollection]
            WHERE   @RowVersion IS NULL OR [CollectionID] IN
            (
                SELECT  [ObjectID]
                FROM    [dbo].[tblSyncLog]
                WHERE   [RowVersion] > @RowVersion AND
                        [TableName] = 'tblDeviceCollection' AND
                        [Action] = 'I'
            );

            SELECT  [Action],
                    [ObjectID],
                    [Parent],
                    [Name],
                    [Description],
                    [RowVersion]
            FROM    [dbo].[tblSyncLog]
            WHERE   [RowVersion] > @RowVersion AND
                    [TableName] = 'tblDeviceCollection' AND
                    [Action] IN ('I', 'U', 'D')
            ORDER BY [RowVersion] ASC;";

		/// <summary>
		/// The {0} slot receives the SET list that Modify builds, so only the changed columns are
		/// written.
		/// </summary>
		private static readonly string updateQuery = "UPDATE [dbo].[tblDeviceCollection] SET {0} WHERE [CollectionID] = @CollectionID";
		private static readonly string deleteQuery = "DELETE FROM [dbo].[tblDeviceCollection] WHERE [CollectionID] = @CollectionID";

		/// <summary>
		/// An active CacheScope is asked first and may supply its own dictionary under this key;
		/// when there is no scope or it returns null, the shared synchronizer's value is used.
		/// </summary>
		private static Dictionary<Guid, DeviceCollection> GetCache(CacheBehavior behavior)
		{
			Dictionary<Guid, DeviceCollection> result = CacheScope.Current?.Get<Dictionary<Guid, DeviceCollection>>("server.dal.devicecollections", ref behavior, () => cache.Value(ref behavior));
			if (result == null)
			{
				result = cache.Value(behavior);
			}
			return result;
		}

		public static void Add(DeviceCollection data)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			// A null Description is sent as DBNull.Value, because a parameter whose value is null
			// is not sent to SQL Server at all.
			SqlParameter[] parameters = new SqlParameter[4];
			parameters[0] = new SqlParameter("CollectionID", data.ID);
			parameters[1] = new SqlParameter("Parent", data.Parent);
			parameters[2] = new SqlParameter("Name", data.Name);
			parameters[3] = new SqlParameter("Description..", (object)data.Description ?? DBNull.Value);
			Database.Execute(insertQuery, options, parameters);
			// The version is reset to 0 before Commit, since the row's real version is not read
			// back here.
			data.ObjectVersion = 0;
			data.Commit();
		}

		public static DeviceCollection Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			// Bypass goes straight to SQL; every other behavior answers from the cached
			// dictionary, and a missing id returns null in both paths.
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(selectByIdQuery, QueryHint.Default, options | QueryOptions.None, new SqlParameter("CollectionID", id)))
				{
					if (reader.Read()) return Read(reader, access);
				}
				return null;
			}
			DeviceCollection item;
			if (GetCache(behavior).TryGetValue(id, out item)) return item.Instance<DeviceCollection>(access);
			return null;
		}

		public static DeviceCollection Get(Guid parent, string name, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(selectByNameQuery, QueryHint.Default, options | QueryOptions.None, new SqlParameter("Parent", parent), new SqlParameter("Name", name)))
				{
					if (reader.Read()) return Read(reader, access);
				}
				return null;
			}
			// The cached path scans every entry and returns the first match in dictionary order,
			// comparing names case-insensitively; a null name throws here, because Equals is
			// called on it.
			foreach (KeyValuePair<Guid, DeviceCollection> item in GetCache(behavior))
			{
				if (parent.Equals(item.Value.Parent) && name.Equals(item.Value.Name, StringComparison.OrdinalIgnoreCase)) return item.Value.Instance<DeviceCollection>(access);
			}
			return null;
		}

		/// <summary>
		/// Being an iterator, this method does nothing until enumeration starts, and on the Bypass
		/// path the reader stays open until enumeration finishes or the enumerator is disposed.
		/// </summary>
		public static IEnumerable<DeviceCollection> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(selectByParentQuery, QueryHint.Default, options | QueryOptions.None, new SqlParameter("Parent", parent)))
				{
					while (reader.Read())
					{
						yield return Read(reader, access);
					}
				}
			}
			else
			{
				foreach (DeviceCollection item in GetCache(behavior).Values)
				{
					if (!parent.Equals(item.Parent)) continue;
					yield return item.Instance<DeviceCollection>(access);
				}
			}
		}

		/// <summary>
		/// Columns are read by position: 0 id, 1 parent, 2 name, 3 description (null when DBNull),
		/// 4 version.
		/// </summary>
		private static DeviceCollection Read(SqlDataReader reader, CacheAccess access)
		{
			DeviceCollection item = new DeviceCollection(reader.GetGuid(0))
			{
				Parent = reader.GetGuid(1),
				Name = reader.GetString(2),
			};
			item.Description = !reader.IsDBNull(3) ? reader.GetString(3) : null;
			item.ObjectVersion = reader.GetTimestamp(4);
			return item.InstanceSelf<DeviceCollection>(access);
		}

		private static Dictionary<Guid, DeviceCollection> Synchronize(object state, Dictionary<Guid, DeviceCollection> current)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			Dictionary<Guid, DeviceCollection> result = current;
			// The @RowVersion value is 0 on a first load (current is null), so that call is
			// treated as a full load.
			SqlDataReader reader = Database.Query(synchronizeQuery, QueryHint.Default, (options | QueryOptions.None | QueryOptions.ReadOnly) & ~QueryOptions.None, new SqlParameter("RowVersion", current != null ? rowVersion : 0L));
			try
			{
				if (!reader.Read()) throw new DalUnexpectedException("Illegal result from stored procedure..");
				// The new position is stored before the rows are applied, so a later exception
				// still leaves it advanced, except for the missing-result-set case below, which
				// resets it to 0.
				rowVersion = reader.GetInt64(0);
				// Patching is only possible when the database says so and there is an existing
				// dictionary to patch.
				bool incremental = reader.GetBoolean(1) && current != null;
				if (!reader.NextResult())
				{
					rowVersion = 0;
					throw new DalUnexpectedException("Unexpected end of results from stored procedure..");
				}
				int count = 0;
				while (reader.Read())
				{
					// The first row creates the output: a copy of current when incremental, so the
					// published dictionary is never mutated, or an empty one otherwise. For
					// example, with current holding A, B and C, incremental rows U for A and D for
					// B give a new dictionary with the updated A and with C.
					if (count++ == 0) result = incremental ? new Dictionary<Guid, DeviceCollection>(current) : new Dictionary<Guid, DeviceCollection>(current != null ? current.Count : 0);
					Guid id = reader.GetGuid(0);
					switch (reader.GetString(1)[0])
					{
					default:
					case 'D':
					{
						result.Remove(id);
						break;
					}
					case 'I':
					case 'U':
					{
						DeviceCollection item = new DeviceCollection(id)
						{
							Parent = reader.GetGuid(2),
							Name = reader.GetString(3),
							Description = !reader.IsDBNull(4) ? reader.GetString(4) : null,
						};
						item.ObjectVersion = reader.GetTimestamp(5);
						result[id] = item;
						break;
					}
					}
				}
				// With no rows, a full load yields an empty dictionary, while an incremental pass
				// returns current unchanged.
				if (count == 0 && !incremental) result = new Dictionary<Guid, DeviceCollection>();
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return result;
		}

		public static void Modify(DeviceCollection data)
		{
			ICollection<string> changed = data.Changed();
			// Nothing is sent when no property has changed.
			if (changed.Count == 0) return;
			QueryBuilder builder = new QueryBuilder(updateQuery, new SqlParameter("CollectionID", data.ID));
			// Only Name and Description are written; a changed Parent is not part of the update.
			if (changed.Contains("Name")) builder.AddValue("Name", data.Name);
			if (changed.Contains("Description")) builder.AddValue("Description", (object)data.Description ?? DBNull.Value);
			QueryOptions options;
			CacheScope.Process(out options);
			// When no row matches, Commit is skipped and the object's tracked changes stay as they
			// were.
			if (Database.Execute(builder.ToString(), options, builder.Parameters) == 0) return;
			data.Commit();
		}

		public static bool Remove(Guid id)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			// Returns true only when a row was deleted, so an unknown id gives false.
			return Database.Execute(deleteQuery, options, new SqlParameter("CollectionID", id)) > 0;
		}
	}
}
