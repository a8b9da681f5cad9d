/*
 * Stores identity sources in the [Core].[AuthSource] table and keeps an in-memory dictionary of
 * all of them, keyed by ID. Add, Modify, Refresh and Remove write straight to the database. Get
 * and List read either from the database, when the cache behavior is Bypass, or from the cached
 * dictionary. The dictionary is rebuilt or patched by synchronize, which reads only rows whose
 * version is at or after the static syncTimestamp, a position shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL {


	/// <summary>
	/// Provides storage of identity sources.
	/// </summary>
	public static class IdentitySources {
		private static long syncTimestamp;
		/// <summary>
		/// Holds the dictionary of every identity source and calls synchronize when it needs
		/// loading or refreshing.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<Guid, IdentitySource>> cache = new CacheSynchronizer<Dictionary<Guid, IdentitySource>>(synchronize);

		private static Dictionary<Guid, IdentitySource> get (CacheBehavior behavior) {
            // Inside an active CacheScope, the dictionary is fetched through that scope under the
            // key "get". With no scope, or when the scope yields null, it comes straight from the
            // synchronizer.
            return CacheScope.Current?.Get(nameof(get), ref behavior, () => cache.Value(ref behavior))
				?? cache.Value(ref behavior);
		}
		private const string sqlInsert = "INSERT INTO [Core].[AuthSource] ([ID], [Parent], [Icon], [Name], [Type], [Enabled], [DisplayName], [Hidden], [Description], [Settings], [Filters]) VALUES (@ID, @Parent, @Icon, @Name, @Type, @Enabled, @DisplayName, @Hidden, @Description, @Settings, @Filters)";
		/// <summary>
		/// Create a new IdentitySource.
		/// </summary>
		public static void Add (IdentitySource data) {
			QueryOptions opts;
			CacheScope.Process(out opts);
			// Nullable members are sent as DBNull.Value, so a null property stores SQL NULL.
			Database.Execute(sqlInsert, opts, new SqlParameter("@ID", data.ID), new SqlParameter("@Parent", data.Parent), new SqlParameter("@Icon", (object?)data.Icon ?? DBNull.Value), new SqlParameter("@Name", data.Name), new SqlParameter("@Type", data.Type), new SqlParameter("@Enabled", data.Enabled), new SqlParameter("@DisplayName", (object?)data.DisplayName ?? DBNull.Value), new SqlParameter("@Hidden", data.Hidden), new SqlParameter("@Description", (object?)data.Description ?? DBNull.Value), new SqlParameter("@Settings", (object?)data.Settings ?? DBNull.Value), new SqlParameter("@Filters", (object?)data.Filters ?? DBNull.Value));
			// The local version is set to 0 rather than read back from the row the insert created.
			data.ObjectVersion = 0L;
			data.Commit();
		}
		private const string sqlGet = "SELECT [ID], [Parent], [Icon], [Name], [Type], [Enabled], [DisplayName], [Hidden], [Description], [Settings], [Filters], [ObjectVersion] FROM [Core].[AuthSource] WHERE [ID]=@ID";
		/// <summary>
		/// Returns null when no row or cached entry has the ID. Cached entries are handed out
		/// through Instance with the requested access, not returned directly.
		/// </summary>
		public static IdentitySource? Get (Guid id, CacheBehavior behavior, CacheAccess access) {
			CacheScope.Process(ref behavior, ref access, out var opts);
			if (behavior == CacheBehavior.Bypass) {
				using var rows = Database.Query(sqlGet, QueryHint.SingleRow, opts | QueryOptions.None, new SqlParameter("@ID", id));
				if (rows.Read())
					return deserialize(rows, access);
				return null;
			}
			if (get(behavior).TryGetValue(id, out var value))
				return value.Instance<IdentitySource>(access);
			return null;
		}
        /// <summary>
        /// Because this is an iterator, CacheScope.Process and the query only run once enumeration
        /// starts, and the reader stays open until enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<IdentitySource> List (Guid parent, CacheBehavior behavior, CacheAccess access) {
			CacheScope.Process(ref behavior, ref access, out var opts);
			if (behavior == CacheBehavior.Bypass) {
				using var rows = Database.Query(sqlList, QueryHint.Default, opts | QueryOptions.None, new SqlParameter("@Parent", parent));
				while (rows.Read())
					yield return deserialize(rows, access);
			}
			else
				foreach (var value in get(behavior).Values)
					if (parent.Equals(value.Parent))
						yield return value.Instance<IdentitySource>(access);
		}
		/// <summary>
		/// Column ordinals 0 to 11 must match the select order of sqlGet and sqlList.
		/// </summary>
		private static IdentitySource deserialize (SqlDataReader rows, CacheAccess access) {
			return new IdentitySource(rows.GetGuid(0)) {
				Parent = rows.GetGuid(1),
				Icon = rows.IsDBNull(2) ? null : rows.GetGuid(2),
				Name = rows.GetString(3),
				Type = rows.GetString(4),
				Enabled = rows.GetBoolean(5),
				DisplayName = rows.IsDBNull(6) ? null : rows.GetString(6),
				Hidden = rows.GetBoolean(7),
				Description = rows.IsDBNull(8) ? null : rows.GetString(8),
				Settings = rows.IsDBNull(9) ? null : rows.GetString(9),
				Filters = rows.IsDBNull(10) ? null : rows.GetString(10),
				ObjectVersion = rows.GetTimestamp(11)
			}.InstanceSelf<IdentitySource>(access);
		}
		private const string sqlList = "SELECT [ID], [Parent], [Icon], [Name], [Type], [Enabled], [DisplayName], [Hidden], [Description], [Settings], [Filters], [ObjectVersion] FROM [Core].[AuthSource] WHERE [Parent]=@Parent";
		private const string sqlSync = "SELECT CURRENT_TRANSACTION_ID(), [in_sync] FROM sys.dm_tran_version_store; SELECT [ID], [ObjectAction], [Parent], [Icon], [Name], [Type], [Enabled], [DisplayName], [Hidden], [Description], [Settings], [Filters], [ObjectVersion] FROM [Core].[AuthSource] WHERE [ObjectVersion] >= @ObjectVersion AND (([ObjectAction] = 'D' AND CHANGE_TRACKING_IS_COLUMN_IN_MASK(1, [SYS_CHANGE_COLUMNS]) = 0) OR ([ObjectAction] <> 'D' AND CHANGE_TRACKING_IS_COLUMN_IN_MASK(23, [SYS_CHANGE_COLUMNS]) = 1)) ORDER BY [ObjectVersion] ASC";
		private static Dictionary<Guid, IdentitySource>? synchronize (object? ver, Dictionary<Guid, IdentitySource>? value) {
			CacheScope.Process(out var opts);
			using (var rows = Database.Query(sqlSync, QueryHint.Default, (opts | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@ObjectVersion", value == null ? 0L : syncTimestamp))) {
                if (!rows.Read())
                    throw new DalUnexpectedException("Unexpected end of result");
				// The stored position moves forward before the change rows are read. It is reset
				// to 0 only when the second result set is missing.
				syncTimestamp = rows.GetInt64(0);
				// Patching is allowed only when the server reports in_sync and a previous
				// dictionary exists.
				var inSync = rows.GetBoolean(1) && value != null;
				if (!rows.NextResult()) {
					syncTimestamp = 0L;
					throw new DalUnexpectedException("Unexpected end of result");
				}
				var i = 0;
				while (rows.Read()) {
					if (i++ == 0)
						value = inSync ? new Dictionary<Guid, IdentitySource>(value!) : new Dictionary<Guid, IdentitySource>(value?.Count ?? 0);
					var id = rows.GetGuid(0);
					// Rows arrive in ascending ObjectVersion order, so a later change to the same
					// ID overwrites an earlier one. 'I' and 'U' upsert the entry, while 'D' and
					// any other code remove it.
					switch (rows.GetString(1)[0]) {
					case 'D': default: value!.Remove(id); break;
					case 'I':
					// Ordinals here are one higher than in deserialize because ObjectAction sits
					// at column 1.
					case 'U': value![id] = new IdentitySource(id) {
						Parent = rows.GetGuid(2),
						Icon = rows.IsDBNull(3) ? null : rows.GetGuid(3),
						Name = rows.GetString(4),
						Type = rows.GetString(5),
						Enabled = rows.GetBoolean(6),
						DisplayName = rows.IsDBNull(7) ? null : rows.GetString(7),
						Hidden = rows.GetBoolean(8),
						Description = rows.IsDBNull(9) ? null : rows.GetString(9),
						Settings = rows.IsDBNull(10) ? null : rows.GetString(10),
						Filters = rows.IsDBNull(11) ? null : rows.GetString(11),
						ObjectVersion = rows.GetTimestamp(12)

					}; break;
					}
				}
				// With no change rows and inSync true, the same dictionary instance is returned
				// unchanged. If not in sync, an empty dictionary is returned.
				if (i == 0 && !inSync)
					value = new Dictionary<Guid, IdentitySource>();
			}
			return value;
		}
		private const string sqlUpdateBase = "UPDATE [Core].[AuthSource] SET {0} WHERE [ID]=@ID";

		/// <summary>
		/// Update the changed fields of an identity source.
		/// </summary>
		public static void Modify (IdentitySource data) {
			// Only members reported by Changed are written. Parent and Type are not written even
			// when changed.
			var changed = data.Changed();
			if (changed.Count == 0)
				return;
			QueryOptions opts;
			var builder = new QueryBuilder(sqlUpdateBase, [new SqlParameter("@ID", data.ID)]);
			if (changed.Contains(nameof(data.Icon)))
				builder.AddValue(nameof(data.Icon), (object?)data.Icon ?? DBNull.Value);
			if (changed.Contains(nameof(data.Name)))
				builder.AddValue(nameof(data.Name), data.Name);
			if (changed.Contains(nameof(data.Enabled)))
				builder.AddValue(nameof(data.Enabled), data.Enabled);
			if (changed.Contains(nameof(data.DisplayName)))
				builder.AddValue(nameof(data.DisplayName), (object?)data.DisplayName ?? DBNull.Value);
			if (changed.Contains(nameof(data.Hidden)))
				builder.AddValue(nameof(data.Hidden), data.Hidden);
			if (changed.Contains(nameof(data.Description)))
				builder.AddValue(nameof(data.Description), (object?)data.Description ?? DBNull.Value);
			if (changed.Contains(nameof(data.Settings)))
				builder.AddValue(nameof(data.Settings), (object?)data.Settings ?? DBNull.Value);
			if (changed.Contains(nameof(data.Filters)))
				builder.AddValue(nameof(data.Filters), (object?)data.Filters ?? DBNull.Value);
			CacheScope.Process(out opts);
			// Commit runs only when a row was updated. If no row has this ID, the changes stay
			// pending on the object.
			if (Database.Execute(builder.ToString(), opts, builder.Parameters) != 0)
				data.Commit();
		}
		private const string sqlRemove = "DELETE FROM [Core].[AuthSource] WHERE [ID]=@ID";
		private const string sqlRefresh = "IF NOT EXISTS(SELECT 1 FROM [Core].[AuthSource] WHERE [ID]=@ID) INSERT INTO [Core].[AuthSource] ([ID]) VALUES (@ID)";

        /// <summary>
        /// Inserts a row holding only the ID when none exists. Returns true only if that insert
        /// happened.
        /// </summary>
        public static bool Refresh (Guid id) {
			CacheScope.Process(out var opts);
			return Database.Execute(sqlRefresh, opts, new SqlParameter("@ID", id)) > 0;
		}
		/// <summary>
		/// Returns true when a row with the ID was deleted, and false when none existed.
		/// </summary>
		public static bool Remove (Guid id) {
			CacheScope.Process(out var opts);
			return Database.Execute(sqlRemove, opts, new SqlParameter("@ID", id)) > 0;
		}
	}
}
