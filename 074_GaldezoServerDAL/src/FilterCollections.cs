/*
 * Reads and writes FilterCollection rows in a SQL table, either by querying the table directly or
 * by searching an in-memory dictionary keyed by ID. Each public method first calls
 * CacheScope.Process to pick up the ambient scope. When behavior is Bypass, reads query the table;
 * otherwise they search a dictionary taken from the current scope, or from CacheSync when there is
 * no scope. CacheSync builds and refreshes that dictionary through ExecuteCache, which applies the
 * change rows returned by a synchronize procedure. Writes run one command and then commit the
 * entity.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public static class FilterCollections
	{
		//-----------------------------------------//
		//				Private Fields			   //
		//-----------------------------------------//
		private static long Timestamp;
		/// <summary>
		/// Calls ExecuteCache with the previously built dictionary, which is null on the first
		/// load.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<Guid,FilterCollection>> CacheSync = new CacheSynchronizer<Dictionary<Guid, FilterCollection>>(ExecuteCache);


		//-----------------------------------------//
		//				Private consts			   //
		//-----------------------------------------//
		private static readonly string SQLInsert = @"INSERT INTO [FilterCollection] ([ID],[Parent],[Type],[Operator],[Name],[Description]) VALUES (@ID,@Parent,@Type,@Operator,@Name,@Description)";
		private static readonly string SQLDynamicQuery = @"SELECT [ID],[Parent],[Type],[Operator],[Name],[Description],[Version] FROM [FilterCollection] WHERE [ID]=@ID";
		private static readonly string SQLDynamicEntity = @"SELECT [ID],[Parent],[Type],[Operator],[Name],[Description],[Version] FROM [FilterCollection] WHERE [Parent]=@Parent";
		private static readonly string SQLDynamicCache = @"SELECT [ID],[Parent],[Type],[Operator],[Name],[Description],[Version] FROM [FilterCollection]";
		private static readonly string SQLSynchronize = @"EXECUTE [FilterCollection_Synchronize] @Timestamp";
		private static readonly string SQLSave = @"EXECUTE [FilterCollection_Save] @ID,@Parent,@Operator";
		private static readonly string SQLUpdate = @"UPDATE [FilterCollection] SET {0} WHERE [ID]=@ID";
		private static readonly string SQLDelete = @"DELETE FROM [FilterCollection] WHERE [ID]=@ID";


		//-----------------------------------------//
		//				DataAccessLayer			   //
		//-----------------------------------------//
		public static void Add(FilterCollection data)
		{
			CacheScope.Process(out var scope);
			QueryOptions options = scope;
			SqlParameter[] parameters = { new SqlParameter("@ID",data.ID), new SqlParameter("@Parent",data.Parent), new SqlParameter("@Type",data.Type), new SqlParameter("@Operator",data.Operator), new SqlParameter("@Name",data.Name as object ?? global::System.DBNull.Value), new SqlParameter("@Description",data.Description as object ?? global::System.DBNull.Value) };
			Database.Execute(SQLInsert,options,parameters);
			// The inserted row's version is not read back, so the entity is given version 0 before
			// Commit.
			data.ObjectVersion = 0;
			data.Commit();
		}

		public static FilterCollection Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			// Process may rewrite behavior and access from the ambient scope, so the Bypass check
			// uses the resolved values.
			CacheScope.Process(ref behavior, ref access, out var scope);
			if (behavior == CacheBehavior.Bypass)
			{
				using (var reader = Database.Query(SQLDynamicQuery, QueryHint.Default, scope | QueryOptions.None, new SqlParameter("@ID",id)))
					if (reader.Read())
						return ExecuteMap(reader,access);
			}
			else if (Cache(behavior).TryGetValue(id, out var data))
				return data.Instance<FilterCollection>(access);
			return null;
		}

		/// <summary>
		/// Returns only the first match; from the cache, dictionary enumeration order decides which
		/// one when several rows share a parent.
		/// </summary>
		public static FilterCollection GetEntity(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out var scope);
			if (behavior == CacheBehavior.Bypass)
			{
				using (var reader = Database.Query(SQLDynamicEntity, QueryHint.Default, scope | QueryOptions.None, new SqlParameter("@Parent",parent)))
					if (reader.Read())
						return ExecuteMap(reader,access);
			}
			else foreach (var data in Cache(behavior).Values)
					if (parent.Equals(data.Parent))
						return data.Instance<FilterCollection>(access);
			return null;
		}

		/// <summary>
		/// Being an iterator, nothing runs until enumeration starts, and in Bypass mode the reader
		/// stays open while the caller enumerates.
		/// </summary>
		public static IEnumerable<FilterCollection> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out var scope);
			if (behavior == CacheBehavior.Bypass)
			{
				using (var records = Database.Query(SQLDynamicCache, QueryHint.Default, scope | QueryOptions.None, new SqlParameter("@Parent",parent)))
					while (records.Read())
						yield return ExecuteMap(records, access);
			}
			else foreach (var data in Cache(behavior).Values)
					if (parent.Equals(data.Parent))
						yield return data.Instance<FilterCollection>(access);
		}


		//-----------------------------------------//
		//				Read operations			   //
		//-----------------------------------------//
		private static Dictionary<Guid, FilterCollection> Cache(CacheBehavior behavior) => CacheScope.Current?.Get("S9014f3eae6704e6fbfbb82668c3dcb2d", ref behavior, () => CacheSync.Value(ref behavior)) ?? CacheSync.Value(behavior);
		private static FilterCollection ExecuteMap(SqlDataReader reader, CacheAccess access)
		{
			// Column ordinals follow the SELECT list: ID, Parent, Type, Operator, Name,
			// Description, Version. NULL Name or Description becomes null.
			var entity = new FilterCollection(reader.GetGuid(0))
			{
				Parent = reader.GetGuid(1),
				Type = reader.GetByte(2),
				Operator = reader.GetByte(3),
Name = !reader.IsDBNull(4) ? reader.GetString(4) : default, 
Description = !reader.IsDBNull(5) ? reader.GetString(5) : default, 
			};
			entity.ObjectVersion = reader.GetTimestamp(6);
			return entity.InstanceSelf<FilterCollection>(access);
		}


		//-----------------------------------------//
		//				Write operations		   //
		//-----------------------------------------//
		private static Dictionary<Guid, FilterCollection> ExecuteCache(object _, Dictionary<Guid, FilterCollection> cache)
		{
			CacheScope.Process(out var scope);
			// A timestamp of 0 is sent while there is no dictionary yet, asking for every row.
			using (var reader = Database.Query(SQLSynchronize, QueryHint.Default, (scope | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@Timestamp", (cache != null ? Timestamp : 0))))
			{
				if (!reader.Read())
					throw new DalUnexpectedException("Synchronization returned no timestamp.");
				Timestamp = reader.GetInt64(0);
				// An incremental update happens only when the server flags it and a previous
				// dictionary exists; otherwise the rows rebuild the set from empty.
				var update = reader.GetBoolean(1) && cache != null;
				if (!reader.NextResult())
				{
					Timestamp = 0;
					throw new DalUnexpectedException("Synchronization returned no changes.");
				}
				var count = 0;
				while (reader.Read())
				{
					// The dictionary is copied or replaced on the first row, so a dictionary
					// handed out earlier is not mutated. In a rebuild, an old cache of 10 entries
					// gives an empty dictionary with capacity 10, which then receives every
					// returned row.
					if (count++ == 0)
						cache = update ? new Dictionary<Guid, FilterCollection>(cache) : new Dictionary<Guid, FilterCollection>(cache != null ? cache.Count : 0);
					var id = reader.GetGuid(0);
					// The first character of the change code decides the action: 'I' and 'U'
					// replace the entry, and any other character removes it.
					switch (reader.GetString(1)[0])
					{
						case 'I':
						case 'U':
							cache[id] = new FilterCollection(id)
							{
								Parent = reader.GetGuid(2),
								Type = reader.GetByte(3),
								Operator = reader.GetByte(4),
								Name = !reader.IsDBNull(5) ? reader.GetString(5) : null,
								Description = !reader.IsDBNull(6) ? reader.GetString(6) : null,
								ObjectVersion = reader.GetTimestamp(7)
							};
							break;
						case 'D':
						default:
							cache.Remove(id);
							break;
					}
				}
				// With no rows, a full load yields an empty dictionary, while an incremental one
				// returns the previous dictionary instance unchanged.
				if (count == 0 && !update)
					cache = new Dictionary<Guid, FilterCollection>();
			}
			return cache;
		}

		public static void Set(FilterCollection filter)
		{
			FilterCollection data = filter;
			// The entity gets a new sequential ID before saving, so the stored row uses that ID
			// rather than the one the caller set. Only ID, Parent and Operator are sent.
			var id = SequentialGuid.NewGuid();
			data.ID = id;
			CacheScope.Process(out var scope);
			Database.Execute(SQLSave, scope, new SqlParameter("@ID", filter.ID), new SqlParameter("@Parent", filter.Parent), new SqlParameter("@Operator", filter.Operator));
			filter.Commit();
		}

		public static void Modify(FilterCollection data)
		{
			// Only changes to Operator, Name and Description are written; other changed properties
			// are not included in the UPDATE.
			var changed = data.Changed();
			if (changed.Count == 0)
				return;
			var builder = new QueryBuilder(SQLUpdate, new SqlParameter("@ID", data.ID));
			if (changed.Contains("Operator"))
				builder.AddValue("Operator", data.Operator);
			if (changed.Contains("Name"))
				builder.AddValue("Name", data.Name);
			if (changed.Contains("Description"))
				builder.AddValue("Description", data.Description as object ?? global::System.DBNull.Value);
			CacheScope.Process(out var scope);
			// When no row is affected, Commit is skipped, so the entity keeps its pending changes.
			if (Database.Execute(builder.ToString(), scope, builder.Parameters) == 0)
				return;
			data.Commit();
		}

		public static bool Remove(Guid id)
		{
			CacheScope.Process(out var scope);
			// Returns true when at least one row was deleted; the cached dictionary is not touched
			// here.
			return Database.Execute(SQLDelete,scope,new SqlParameter("@ID",id)) > 0;
		}
	}
}
