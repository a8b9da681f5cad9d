/*
 * Reads and writes scheduled task rows in SQL Server and keeps an in-memory dictionary of them
 * keyed by task ID. Add, Modify and Remove run SQL statements directly, while Get and List either
 * query the database when the behavior is Bypass or read the cached dictionary. The dictionary
 * comes from a CacheSynchronizer that calls Synchronize, which asks a stored procedure for the
 * rows changed since the version held in the shared _syncVersion field and applies inserts,
 * updates and deletes to a new dictionary. Start and Trigger pass task execution to stored
 * procedures, each call carrying a fresh sequential GUID.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Galdezo.Server.DAL
{
	public static class ScheduledTasks
	{
		/// <summary>
		/// Database version reached by the last Synchronize call; it is passed back on the next
		/// call so only later changes come back, and it is set to 0 when the data result set is
		/// missing.
		/// </summary>
		private static long _syncVersion = 0;

		/// <summary>
		/// Synchronize is the refresh callback, so every cached read that goes through Instances
		/// can end up running the list procedure.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<Guid, ScheduledTask>> _instances = new CacheSynchronizer<Dictionary<Guid, ScheduledTask>>(Synchronize);
		
		private static readonly string SQL_INSERT = "EXEC sp_ScheduledTask_Add @id, @parent, @name, @type, @enabled, @onDemand, @multiInstance, @target, @description, @settings, @notification, @trigger";
		/// <summary>
		/// Column order here must match the indexes read in LoadObject.
		/// </summary>
		private static readonly string SQL_SELECT_BY_ID = "SELECT[id], [parent], [name], [type], [enabled], [onDemand], [multiInstance], [lastRun], [lastRunTask], [nextRun], [target], [description], [settings], [notification], [trigger], [obj_ver] FROM[vc] WHERE[id] = @id";
		private static readonly string SQL_CACHE_QUERY = "sp_ScheduledTask_List @ver_lu = @version";
		private static readonly string SQL_SELECT_BY_PARENT = "SELECT [id], [parent], [name], [type], [enabled], [onDemand], [multiInstance], [lastRun], [lastRunTask], [nextRun], [target], [description], [settings], [notification], [trigger], [obj_ver] FROM [vc] WHERE [parent] IN (SELECT [Value] FROM @parent)";
		/// <summary>
		/// {0} is filled by QueryBuilder with the SET list built from changed properties in Modify.
		/// </summary>
		private static readonly string SQL_UPDATE = "UPDATE [ScheduledTask] SET {0} WHERE [id] = @id";
		private static readonly string SQL_DELETE = "EXEC sp_ScheduledTask_Remove @id";
		private static readonly string SQL_SELECT_FOR_START = "EXEC sp_ScheduledTask_Start @id, @serviceId, @server, @startedBy, @target";
		private static readonly string SQL_TIRGGER = "EXEC sp_ScheduledTask_Tirgger @server, @serviceId";

		public static void Add(ScheduledTask data)
		{
			// Nullable and reference members are sent as DBNull.Value when null, since a null
			// parameter value is not sent as SQL NULL.
			SqlParameter[] parameters = new SqlParameter[] 
			{
				new SqlParameter("@id", data.ID),
				new SqlParameter("@parent", data.Parent),
				new SqlParameter("@name", data.Name),
				new SqlParameter("@type", data.Type),
				new SqlParameter("@enabled", data.Enabled),
				new SqlParameter("@onDemand", data.OnDemand),
				new SqlParameter("@multiInstance", data.MultiInstance),
				new SqlParameter("@target", (data.Target == null) ? DBNull.Value : (object)data.Target),
				new SqlParameter("@description", (data.Description == null) ? DBNull.Value : (object)data.Description),
				new SqlParameter("@settings", (data.Settings == null) ? DBNull.Value : (object)data.Settings),
				new SqlParameter("@notification", (data.Notification == null) ? DBNull.Value : (object)data.Notification),
				new SqlParameter("@trigger", (data.Triggers == null) ? DBNull.Value : (object)data.Triggers)
			};

			QueryOptions cacheScope;
			CacheScope.Process(out cacheScope);
			Database.Execute(SQL_INSERT, cacheScope, parameters);

			// Must be reset manually, since trigger will modify it on the database and we need to rebuild the cache
			data.ObjectVersion = 0;

			// Commit is reached only after Execute returns, so a failed insert leaves the object
			// uncommitted.
			data.Commit();
		}

		public static ScheduledTask Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions cacheScope;
			CacheScope.Process(ref behavior, ref access, out cacheScope);

			// Bypass reads the single row straight from the view; any other behavior answers from
			// the cached dictionary and never touches the table here.
			if (behavior == CacheBehavior.Bypass)
			{
				using (var dataReader = Database.Query(SQL_SELECT_BY_ID, QueryHint.Default, cacheScope | QueryOptions.None, new SqlParameter("@id", id)))
				{
					if (dataReader.Read())
						return LoadObject(dataReader, access);
				}
			}
			else
			{
				ScheduledTask task;
				if (Instances(behavior).TryGetValue(id, out task))
					return task.Instance<ScheduledTask>(access);
			}

			// Reached when the row or cache entry is missing, so an unknown ID yields null rather
			// than an exception.
			return null;
		}

		/// <summary>
		/// As an iterator, nothing here runs, including CacheScope.Process, until the caller starts
		/// enumerating.
		/// </summary>
		public static IEnumerable<ScheduledTask> List(CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access);

			foreach (var item in Instances(behavior).Values)
				yield return item.Instance<ScheduledTask>(access);
		}

		/// <summary>
		/// Lazy like the other List; in Bypass mode the data reader stays open until enumeration
		/// finishes or the enumerator is disposed.
		/// </summary>
		public static IEnumerable<ScheduledTask> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions cacheScope;
			CacheScope.Process(ref behavior, ref access, out cacheScope);

			if (behavior == CacheBehavior.Bypass)
			{
				using (var dataReader = Database.Query(SQL_SELECT_BY_PARENT, QueryHint.Default, cacheScope | QueryOptions.None, TableTypeParameters.List("@parent", parents)))
				{
					while (dataReader.Read())
						yield return LoadObject(dataReader, access);
				}
			}
			else
			{
				// Cached mode filters every cached task with parents.Contains, so the cost depends
				// on the collection type passed in.
				foreach (var item in Instances(behavior).Values)
					if (parents.Contains(item.Parent))
						yield return item.Instance<ScheduledTask>(access);
			}
		}

		/// <summary>
		/// Shared by both SELECT queries, which return the same sixteen columns; Synchronize reads
		/// the same fields one index higher because of its operation column.
		/// </summary>
		private static ScheduledTask LoadObject(SqlDataReader dataReader, CacheAccess access)
		{
			// 0	1	2	3	4	5	6	7	8	9	10	11		12		13			14		15			
			// id, parent, name, type, enabled, onDemand, multiInstance, lastRun, lastRunTask, nextRun, target, description, settings, notification, trigger, obj_ver

			return new ScheduledTask(dataReader.GetGuid(0))
			{
				Parent = dataReader.GetGuid(1),
				Name = dataReader.GetString(2),
				Type = dataReader.GetString(3),
				Enabled = dataReader.GetBoolean(4),
				OnDemand = dataReader.GetBoolean(5),
				MultiInstance = dataReader.GetByte(6),

				LastRun = dataReader.IsDBNull(7) ? (DateTime?)null : dataReader.GetDateTimeUtc(7),
				LastRunTask = dataReader.IsDBNull(8) ? (Guid?)null : dataReader.GetGuid(8),
				NextRun = dataReader.IsDBNull(9) ? (DateTime?)null : dataReader.GetDateTimeUtc(9),
				Target = dataReader.IsDBNull(10) ? (Guid?)null : dataReader.GetGuid(10),

				Description = dataReader.IsDBNull(11) ? null : dataReader.GetString(11),
				Settings = dataReader.IsDBNull(12) ? null : dataReader.GetString(12),
				Notification = dataReader.IsDBNull(13) ? null : dataReader.GetString(13),
				Triggers = dataReader.IsDBNull(14) ? null : dataReader.GetString(14),
				ObjectVersion = dataReader.GetTimestamp(15),
			}
			.InstanceSelf<ScheduledTask>(access);
		}

		private static Dictionary<Guid, ScheduledTask> Instances(CacheBehavior behavior)
		{
			// An active CacheScope supplies the dictionary through its own Get under
			// CacheKeys.ScheduledTask; when there is none, or it returns null, the process-wide
			// synchronizer is used.
			return CacheScope.Current?.Get(CacheKeys.ScheduledTask, ref behavior, () => _instances.Value(ref behavior)) ?? _instances.Value(behavior);
		}

		private static Dictionary<Guid, ScheduledTask> Synchronize(object key, Dictionary<Guid, ScheduledTask> cache)
		{
			QueryOptions options;
			CacheScope.Process(out options);

			// With no cache yet the version sent is 0, which requests a full load rather than a
			// delta.
			var parameters = new SqlParameter[] { new SqlParameter("@version", (cache == null) ? 0 : _syncVersion) };

			Dictionary<Guid, ScheduledTask> instances = cache;
			using (var dataReader = Database.Query(SQL_CACHE_QUERY, QueryHint.Default, (options | QueryOptions.None | QueryOptions.ReadOnly) & ~QueryOptions.None, parameters))
			{
				if (!dataReader.Read())
					throw new DalUnexpectedException("Unable to fetch cache summary data for ScheduledTask");

				// 0			1
				// db_version,	caching

				_syncVersion = dataReader.GetInt64(0);
				// Changes are merged only when the procedure reports caching and a previous
				// dictionary exists; otherwise the returned rows form a fresh set.
				var incremental = dataReader.GetBoolean(1) && (cache != null);

				if (!dataReader.NextResult())
				{
					_syncVersion = 0;
					throw new DalUnexpectedException("Unable to fetch cache data for ScheduledTask");
				}

				// 0	1			2		3		4		5		6		7		8		9		10		11		12			13			14		15			16
				// id,	operation,	parent,	name,	type,	enabled	onDemand multiInstance,	lastRun,lastRunTask,nextRun,target,	description,settings,	notification,trigger,	obj_ver

				int count = 0;
				// The second result set holds one row per changed task, with an operation code in
				// column 1.
				while (dataReader.Read())
				{
					// The dictionary is created on the first row only; incremental mode copies the
					// old cache, so the dictionary handed out earlier is never changed in place.
					if (count++ == 0)
						instances = incremental ? new Dictionary<Guid, ScheduledTask>(cache) : new Dictionary<Guid, ScheduledTask>(cache?.Count ?? 0);

					var _id = dataReader.GetGuid(0);
					switch (dataReader.GetString(1)[0])
					{
						case 'D':
						default:
							instances.Remove(_id);
							break;

						case 'I':
						case 'U':
							instances[_id] = new ScheduledTask(_id)
							{
								Parent = dataReader.GetGuid(2),
								Name = dataReader.GetString(3),
								Type = dataReader.GetString(4),
								Enabled = dataReader.GetBoolean(5),
								OnDemand = dataReader.GetBoolean(6),
								MultiInstance = dataReader.GetByte(7),

								LastRun = dataReader.IsDBNull(8) ? (DateTime?)null : dataReader.GetDateTimeUtc(8),
								LastRunTask = dataReader.IsDBNull(9) ? (Guid?)null : dataReader.GetGuid(9),
								NextRun = dataReader.IsDBNull(10) ? (DateTime?)null : dataReader.GetDateTimeUtc(10),
								Target = dataReader.IsDBNull(11) ? (Guid?)null : dataReader.GetGuid(11),

								Description = dataReader.IsDBNull(12) ? null : dataReader.GetString(12),
								Settings = dataReader.IsDBNull(13) ? null : dataReader.GetString(13),
								Notification = dataReader.IsDBNull(14) ? null : dataReader.GetString(14),
								Triggers = dataReader.IsDBNull(15) ? null : dataReader.GetString(15),
								ObjectVersion = dataReader.GetTimestamp(16),
							};

							break;
					}
				}

				// No rows in incremental mode keeps the same cache object unchanged; no rows in a
				// full load gives an empty dictionary.
				if ((count == 0) && !incremental)
					instances = new Dictionary<Guid, ScheduledTask>();
			}

			return instances;
		}

		public static void Modify(ScheduledTask data)
		{
			// Changed lists the property names modified since the last commit; with none, no SQL
			// is sent.
			var changed = data.Changed();
			if (changed.Count == 0)
				return;

			var query = new QueryBuilder(SQL_UPDATE,
				new SqlParameter("@id", data.ID));

			if (changed.Contains("Name"))
				query.AddValue("@name", data.Name);

			if (changed.Contains("Enabled"))
				query.AddValue("@enabled", data.Enabled);

			if (changed.Contains("OnDemand"))
				query.AddValue("@onDemand", data.OnDemand);

			if (changed.Contains("MultiInstance"))
				query.AddValue("@multiInstance", data.MultiInstance);

			if (changed.Contains("NextRun"))
				query.AddValue("@nextRun", (data.NextRun == null) ? DBNull.Value : (object)data.NextRun);

			if (changed.Contains("Target"))
				query.AddValue("@target", (data.Target == null) ? DBNull.Value : (object)data.Target);

			if (changed.Contains("Description"))
				query.AddValue("@description", (data.Description == null) ? DBNull.Value : (object)data.Description);

			if (changed.Contains("Settings"))
				query.AddValue("@settings", (data.Settings == null) ? DBNull.Value : (object)data.Settings);

			if (changed.Contains("Notification"))
				query.AddValue("@notification", (data.Notification == null) ? DBNull.Value : (object)data.Notification);

			if (changed.Contains("Triggers"))
				query.AddValue("@trigger", (data.Triggers == null) ? DBNull.Value : (object)data.Triggers);

			QueryOptions cacheScope;
			CacheScope.Process(out cacheScope);
			// Commit runs only when a row was updated, so an update that matches no row leaves the
			// changes uncommitted.
			if (Database.Execute(query.ToString(), cacheScope, query.Parameters) != 0)
				data.Commit();
		}

		public static bool Remove(Guid id)
		{
			QueryOptions cacheScope;
			CacheScope.Process(out cacheScope);
			// True when the procedure reports at least one affected row.
			return Database.Execute(SQL_DELETE, cacheScope, new SqlParameter("@id", id)) > 0;
		}

		public static Guid? Start(Guid id, Guid serverId, string startedBy, Guid? target)
		{
			QueryOptions cacheScope;
			CacheScope.Process(out cacheScope);

			// The scalar is nullable, so the procedure may return no value and the caller gets
			// null.
			return Database.ExecuteScalar<Guid?>(SQL_SELECT_FOR_START, cacheScope,
				new SqlParameter("@id", id),
				new SqlParameter("@serviceId", SequentialGuid.NewGuid()),
				new SqlParameter("@server", serverId),
				new SqlParameter("@startedBy", (startedBy == null) ? DBNull.Value : (object)startedBy),
				new SqlParameter("@target", (target == null) ? DBNull.Value : (object)target));
		}

		/// <summary>
		/// Asks the procedure for the next task due on this server and returns a partial
		/// ScheduledTask carrying only ID, LastRun and Triggers, or null when no row comes back.
		/// </summary>
		public static ScheduledTask Trigger(Guid serverId)
		{
			QueryOptions cacheScope;
			CacheScope.Process(out cacheScope);

			using (var dataReader = Database.Query(SQL_TIRGGER, QueryHint.Default, cacheScope,
				new SqlParameter("@server", serverId),
				new SqlParameter("@serviceId", SequentialGuid.NewGuid())))
			{
				if (dataReader.Read())
				{
					// LastRun is read without a null check, so column 1 must not be NULL in the
					// returned row.
					return new ScheduledTask(dataReader.GetGuid(0))
					{
						LastRun = dataReader.GetDateTimeUtc(1),
						Triggers = dataReader.IsDBNull(2) ? null : dataReader.GetString(2),
					}.InstanceSelf<ScheduledTask>(CacheAccess.ReadWrite);
				}
			}

			return null;
		}
	}
}
