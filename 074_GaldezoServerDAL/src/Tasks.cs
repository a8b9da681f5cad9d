/*
 * Reads and writes task records in a SQL Server database through static methods, each of which
 * first calls CacheScope.Process to get the query options it passes to Database together with its
 * SqlParameter list. The command texts sit in static readonly fields filled once by the static
 * constructor, and each method sends one of them. Insert methods write values returned by the
 * database back into the given Task and then call Commit on it. Read methods build each Task from
 * a result row through GetTask, passing along the cache access value that CacheScope.Process may
 * have adjusted. Most write methods report success as more than zero affected rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Text;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	/// <summary>
	/// Holds no mutable state: the fields below are set only by the static constructor, so
	/// concurrent callers share nothing but those read-only values.
	/// </summary>
	public static class Tasks
	{
		#region Constants

		/// <summary>
		/// Each field is assigned once in the static constructor and then used as the command text
		/// of the method it is named after; both List overloads that take a parents collection
		/// share selectTasksByParentsList.
		/// </summary>
		private static readonly string insertTasks;
		private static readonly string insertTaskDependency;
		private static readonly string selectTask;
		private static readonly string fetchTask;
		private static readonly string selectTasksByParentsList;
		private static readonly string selectTasksByServer;
		private static readonly string selectTasks;
		private static readonly string updateTask;
		private static readonly string suspendTask;
		private static readonly string suspendTaskDependency;
		private static readonly string continueTask;
		private static readonly string removeTask;
		private static readonly string resetTasks;
		private static readonly string cleanTasks;
		private static readonly string clearTasks;

		#endregion

		/// <summary>
		/// Runs once, before the first access to any Tasks member; if any call here throws, the
		/// runtime raises TypeInitializationException and every later use of Tasks fails as well.
		/// </summary>
		static Tasks()
		{
			insertTasks = dm.cbd("", 58987);
			insertTaskDependency = dm.cbd("", 59237);
			selectTask = dm.cbd("", 60944);
			fetchTask = dm.cbd("", 61102);
			selectTasksByParentsList = dm.cbd("", 58963);
			selectTasksByServer = dm.cbd("", 61748);
			selectTasks = dm.cbd("", 57629);
			updateTask = dm.cbd("", 60801);
			suspendTask = dm.cbd("", 63674);
			suspendTaskDependency = dm.cbd("", 58508);
			continueTask = dm.cbd("", 62522);
			removeTask = dm.cbd("", 62251);
			resetTasks = dm.cbd("", 62056);
			cleanTasks = dm.cbd("", 58675);
			clearTasks = dm.cbd("", 60048);
		}

		#region Add

		/// <summary>
		/// Inserts data with the State the caller set and reads back only the creation time;
		/// ObjectVersion is set to 0 locally rather than read from the row, and Commit is reached
		/// only when both the insert and the read succeed.
		/// </summary>
		public static void Add(Task data)
		{
			// Insert a new record
			CacheScope.Process(out var options);

			try
			{
				// Nullable members are sent as DBNull.Value because ADO.NET treats a SqlParameter
				// whose Value is null as not supplied at all.
				var result = Database.Query(insertTasks, QueryHint.Default, options, new SqlParameter(dm.cbd("", 57828), data.ID), new SqlParameter(dm.cbd("", 58036), data.Parent), new SqlParameter(dm.cbd("", 57948), data.Type), new SqlParameter(dm.cbd("", 58044), data.Name ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 61420), data.CreatedBy ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 62337), data.State), new SqlParameter(dm.cbd("", 58558), data.Source), new SqlParameter(dm.cbd("", 59149), data.Target ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 60128), data.ContinueAt ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 61053), data.Dependent ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 60760), data.Settings ?? (object) DBNull.Value));
				using (result)
				{
					// The command must return a row whose first column is the creation time; an
					// empty result is turned into an exception rather than passing as success.
					if (!result.Read()) throw new DalUnexpectedException();

					data.CreatedAt = result.GetDateTimeUtc(0);
					data.Progress = 0;
				}
			}
			catch (SqlException e)
			{
				// Database error
				throw Database.RaiseException(e);
			}

			data.ObjectVersion = 0;

			data.Commit();
		}

		/// <summary>
		/// Unlike the plain overload, no State is sent: the database decides it from dependOn and
		/// returns it in column 1, so afterwards data.State holds the stored state, not the
		/// caller's value.
		/// </summary>
		public static void Add(Task data, Guid dependOn)
		{
			// Insert a new record
			CacheScope.Process(out var options);

			try
			{
				var result = Database.Query(insertTaskDependency, QueryHint.Default, options, new SqlParameter(dm.cbd("", 61851), data.ID), new SqlParameter(dm.cbd("", 58743), data.Parent), new SqlParameter(dm.cbd("", 58956), data.Type), new SqlParameter(dm.cbd("", 60032), data.Name ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 60289), data.CreatedBy ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 63664), data.Source), new SqlParameter(dm.cbd("", 61631), data.Target ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 58456), data.ContinueAt ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 60207), data.Dependent ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 60631), data.Settings ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 58256), dependOn));
				using (result)
				{
					if (!result.Read()) throw new DalUnexpectedException();

					data.CreatedAt = result.GetDateTimeUtc(0);
					data.State = result.GetByte(1);
					data.Progress = 0;
				}
			}
			catch (SqlException e)
			{
				// Database error
				throw Database.RaiseException(e);
			}

			data.ObjectVersion = 0;

			data.Commit();
		}

		#endregion
		#region Fetch

		/// <summary>
		/// Returns the first column of the first row, or null when the command returns no rows;
		/// SqlException is not caught here, so it reaches the caller unmapped, unlike in Add.
		/// </summary>
		public static Guid? Fetch(Guid serverId, ICollection<string> types, ICollection<string> maintenanceTypes = null, bool untargeted = false)
		{
			CacheScope.Process(out var options);

			using (var result = Database.Query(fetchTask, QueryHint.Default, options, new SqlParameter(dm.cbd("", 59985), serverId), new SqlParameter(dm.cbd("", 60499), untargeted), TableTypeParameters.List(dm.cbd("", 59866), types), TableTypeParameters.List(dm.cbd("", 63342), maintenanceTypes)))
			{
				if (!result.Read()) return null;

				return result.GetGuid(0);
			}
		}

		#endregion
		#region Get

		/// <summary>
		/// CacheScope.Process may rewrite behavior and access before use, and GetTask receives the
		/// adjusted access; the reader is disposed at method end, after GetTask has copied the row,
		/// and null is returned when no row matches.
		/// </summary>
		public static Task Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out var options);

			using var result = Database.Query(selectTask, QueryHint.Default, options | QueryOptions.None, new SqlParameter(dm.cbd("", 57532), id));
			if (result.Read()) return GetTask(result, access);

			return null;
		}

		#endregion
		#region List

		/// <summary>
		/// Forwards with a null type, which reaches the database as DBNull.
		/// </summary>
		public static IEnumerable<Task> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
			=> List(parents, null, behavior, access);

		/// <summary>
		/// As an iterator, this runs nothing (not CacheScope.Process, not the query) until
		/// enumeration starts, and the reader stays open until enumeration ends or the enumerator
		/// is disposed, so errors surface during enumeration, not at call time.
		/// </summary>
		public static IEnumerable<Task> List(ICollection<Guid> parents, string type, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out var options);

			using var result = Database.Query(selectTasksByParentsList, QueryHint.Default, options | QueryOptions.None, TableTypeParameters.List(dm.cbd("", 60987), parents), new SqlParameter(dm.cbd("", 63358), type ?? (object) DBNull.Value));
			while (result.Read()) yield return GetTask(result, access);
		}

		/// <summary>
		/// Same deferred pattern as List, filtered by a single server ID.
		/// </summary>
		public static IEnumerable<Task> ListByServer(Guid server, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out var options);

			using var result = Database.Query(selectTasksByServer, QueryHint.Default, options | QueryOptions.None, new SqlParameter(dm.cbd("", 58776), server));
			while (result.Read()) yield return GetTask(result, access);
		}

		/// <summary>
		/// parent and target go as DBNull when null, while state is always sent.
		/// </summary>
		public static IEnumerable<Task> List(Guid? parent, string type, byte state, Guid? target, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out var options);

			using var result = Database.Query(selectTasks, QueryHint.Default, options | QueryOptions.None, new SqlParameter(dm.cbd("", 57535), parent ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 58011), (object) type), new SqlParameter(dm.cbd("", 62309), state), new SqlParameter(dm.cbd("", 61484), target ?? (object) DBNull.Value));
			while (result.Read()) yield return GetTask(result, access);
		}

		/// <summary>
		/// Reads columns by fixed position 0 to 17, so every select command feeding it must return
		/// them in exactly this order; columns without an IsDBNull check (Parent, Type, CreatedAt,
		/// Progress, State, Source, ObjectVersion) throw if NULL, while a NULL in column 3, for
		/// example, simply gives Name null.
		/// </summary>
		private static Task GetTask(SqlDataReader record, CacheAccess access)
		{
			var result = new Task(record.GetGuid(0))
			             {
				             Parent  = record.GetGuid(1),
				             Type    = record.GetString(2),
				             Name    = !record.IsDBNull(3) ? record.GetString(3) : null,
				             CreatedBy = !record.IsDBNull(4) ? record.GetString(4) : null,
				             CreatedAt = record.GetDateTimeUtc(5),
				             StartedBy = !record.IsDBNull(6) ? record.GetGuid(6) : (Guid?) null,
				             StartedAt = !record.IsDBNull(7) ? record.GetDateTimeUtc(7) : (DateTime?) null,
				             ContinueAt = !record.IsDBNull(8) ? record.GetDateTimeUtc(8) : (DateTime?) null,
				             CompletedAt = !record.IsDBNull(9) ? record.GetDateTimeUtc(9) : (DateTime?) null,
				             Progress = record.GetByte(10),
				             State = record.GetByte(11),
				             Source = record.GetGuid(12),
				             Target = !record.IsDBNull(13) ? record.GetGuid(13) : (Guid?) null,
				             Dependent = !record.IsDBNull(14) ? record.GetGuid(14) : (Guid?) null,
				             Settings = !record.IsDBNull(15) ? record.GetString(15) : null,
				             Result = !record.IsDBNull(16) ? record.GetString(16) : null,
				             ObjectVersion = record.GetTimestamp(17)
			             };

			// Callers receive what InstanceSelf returns for this Task and access, not necessarily
			// the object built above.
			return result.InstanceSelf<Task>(access);
		}

		#endregion
		#region Update

		/// <summary>
		/// Progress is always sent; result and state go as DBNull when null. Returns true only when
		/// at least one row is affected, so an unknown id gives false.
		/// </summary>
		public static bool Update(Guid id, byte progress, string result = null, byte? state = null)
		{
			CacheScope.Process(out var options);

			return Database.Execute(updateTask, options, new SqlParameter(dm.cbd("", 61704), id), new SqlParameter(dm.cbd("", 57503), progress), new SqlParameter(dm.cbd("", 61474), result ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 57833), state ?? (object) DBNull.Value)) > 0;
		}

		/// <summary>
		/// Time-based suspend; true when at least one row changes.
		/// </summary>
		public static bool Suspend(Guid id, DateTime? continueAt, string result, Guid? target = null)
		{
			CacheScope.Process(out var options);

			return Database.Execute(suspendTask, options, new SqlParameter(dm.cbd("", 59432), id), new SqlParameter(dm.cbd("", 59439), continueAt ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 61241), result ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 63436), target ?? (object) DBNull.Value)) > 0;
		}

		/// <summary>
		/// Waits on other tasks: waitFor goes as a table-valued list, and the return value is the
		/// scalar the command produces converted to bool, not a row count.
		/// </summary>
		public static bool Suspend(Guid id, ICollection<Guid> waitFor, string result, DateTime? continueAt = null, Guid? target = null)
		{
			CacheScope.Process(out var options);

			return Database.ExecuteScalar<bool>(suspendTaskDependency, options, new SqlParameter(dm.cbd("", 57942), id), new SqlParameter(dm.cbd("", 60373), continueAt ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 57724), result ?? (object) DBNull.Value), new SqlParameter(dm.cbd("", 62965), target ?? (object) DBNull.Value), TableTypeParameters.List(dm.cbd("", 61423), waitFor));
		}

		#endregion
		#region Continue

		/// <summary>
		/// force is sent as a bit parameter; returns true when any row is updated.
		/// </summary>
		public static bool Continue(Guid id, bool force = false)
		{
			CacheScope.Process(out var options);

			return Database.Execute(continueTask, options, new SqlParameter(dm.cbd("", 60749), id), new SqlParameter(dm.cbd("", 58631), force)) > 0;
		}

		#endregion
		#region Remove

		/// <summary>
		/// Returns false when no row was deleted, for instance for an id that does not exist.
		/// </summary>
		public static bool Remove(Guid id)
		{
			CacheScope.Process(out var options);

			return Database.Execute(removeTask, options, new SqlParameter(dm.cbd("", 58050), id)) > 0;
		}

		#endregion
		#region Reset

		/// <summary>
		/// Returns the raw affected-row count; a null taskId is sent as DBNull.
		/// </summary>
		public static int Reset(Guid serverId, Guid? taskId)
		{
			CacheScope.Process(out var options);

			return Database.Execute(resetTasks, options, new SqlParameter(dm.cbd("", 58445), serverId), new SqlParameter(dm.cbd("", 62690), taskId ?? (object) DBNull.Value));
		}

		#endregion
		#region Clear and Clean

		/// <summary>
		/// The affected-row count is discarded, and 900 is passed straight to Database.Execute.
		/// </summary>
		public static void Clear(Guid parent)
		{
			CacheScope.Process(out var options);

			Database.Execute(clearTasks, options | QueryOptions.None, 900, new SqlParameter(dm.cbd("", 58195), parent));
		}

		/// <summary>
		/// parent is optional and sent as DBNull when null; returns true when any row is affected.
		/// </summary>
		public static bool Clean(int days, Guid? parent = null)
		{
			CacheScope.Process(out var options);

			return Database.Execute(cleanTasks, options | QueryOptions.None, 900, new SqlParameter(dm.cbd("", 59690), days), new SqlParameter(dm.cbd("", 59271), parent ?? (object) DBNull.Value)) > 0;
		}

		#endregion
	}
}
