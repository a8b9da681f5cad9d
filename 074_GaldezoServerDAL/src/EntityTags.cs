/*
 * Reads and writes parent-to-tag links in the Server.EntityTag table, serving reads either from
 * SQL or from an in-memory map of parent to tag list. Each public read first runs
 * CacheScope.Process; if the behavior then becomes Bypass, it queries the database, otherwise
 * GetTagsByParent supplies the cached map. That map comes from the current CacheScope when one
 * exists, else from the synchronizer, which rebuilds or patches it through
 * SynchronizeTagToParentCache using the timestamp in lastModification. Add and Remove write
 * directly and leave the cached map alone.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public static class EntityTags
	{
		private static long lastModification;

		private static readonly CacheSynchronizer<Dictionary<Guid, List<Guid>>> tagByParentCacheSynchronizer = new CacheSynchronizer<Dictionary<Guid, List<Guid>>>(SynchronizeTagToParentCache);

		private static readonly string ResolveQuery = "SELECT [Server.EntityTag].[Tag] FROM [Server.EntityTag] WHERE [Parent] = @Target AND [Tag] IS NOT NULL UNION SELECT [Server.EntityTag].[Tag] FROM [Server.EntityTag] WHERE [Parent] = @Target AND [Tag] IS NULL UNION SELECT [Server.EntityTag].[Tag] FROM [Server.EntityTag] WHERE [Parent] != @Target AND [Parent] IN (SELECT DISTINCT [Parent] FROM [Server.EntityTag] WHERE [Tag] = @Target) AND [Tag] IS NULL";

		private static readonly string ListFullQuery = "SELECT [Parent], [Tag] FROM [Server.EntityTag] WHERE [Tag] IS NOT NULL UNION SELECT [Parent], [Tag] FROM [Server.EntityTag] WHERE [Tag] IS NULL";

		private static readonly string ListTagQuery = "SELECT [Tag] FROM [Server.EntityTag] WHERE [Parent] = @Target AND [Tag] IS NOT NULL UNION SELECT [Tag] FROM [Server.EntityTag] WHERE [Parent] = @Target AND [Tag] IS NULL";

		private static readonly string SynchronizeQuery = "SELECT DataTimestamp, ResultsetMembershipChange FROM [dbo].[Server.Cache.Synchronize]('Server.EntityTag', @Since) as [tc]; SELECT [Parent], [Tag], [TC] FROM [dbo].[Server.Cache.GetChangeset]('Server.EntityTag', @Since)";

		private static readonly string RemoveStatement = "DELETE FROM [Server.EntityTag] WHERE [Parent] = @Target AND [Tag] = @Tag";

		private static readonly string InsertStatement = "INSERT INTO [dbo].[Server.EntityTag] ([Parent], [Tag]) VALUES (@Target, @Tag)";

		private static Dictionary<Guid, List<Guid>> GetTagsByParent(CacheBehavior behavior)
		{
			// When there is no current scope, or it yields null, the synchronizer's own value is
			// used instead.
			Dictionary<Guid, List<Guid>> result = CacheScope.Current?.Get<Dictionary<Guid, List<Guid>>>("EntityTags.TagsByParent", ref behavior, () => tagByParentCacheSynchronizer.Value(ref behavior));
			if (result == null)
			{
				result = tagByParentCacheSynchronizer.Value(behavior);
			}
			return result;
		}

		/// <summary>
		/// The results are produced lazily, so the cache decision and any query run only when
		/// enumeration starts. A parent with no cached entry yields nothing.
		/// </summary>
		public static IEnumerable<Guid> List(Guid parent, CacheBehavior behavior)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader sqlDataReader = Database.Query(EntityTags.ListTagQuery, QueryHint.Default, options | QueryOptions.ReadOnly, new SqlParameter("@Target", parent)))
				{
					while (sqlDataReader.Read())
					{
						yield return sqlDataReader.GetGuid(0);
					}
				}
			}
			else
			{
				List<Guid> list;
				if (GetTagsByParent(behavior).TryGetValue(parent, out list))
				{
					foreach (Guid tag in list)
					{
						yield return tag;
					}
				}
			}
		}

		/// <summary>
		/// The cached path emits one pair per list element, so a tag listed twice for a parent
		/// appears twice.
		/// </summary>
		public static IEnumerable<KeyValuePair<Guid, Guid>> List(CacheBehavior behavior)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader sqlDataReader = Database.Query(EntityTags.ListFullQuery, QueryHint.Default, options | QueryOptions.ReadOnly))
				{
					while (sqlDataReader.Read())
					{
						yield return new KeyValuePair<Guid, Guid>(sqlDataReader.GetGuid(0), sqlDataReader.GetGuid(1));
					}
				}
			}
			else
			{
				foreach (KeyValuePair<Guid, List<Guid>> entry in GetTagsByParent(behavior))
				{
					foreach (Guid tag in entry.Value)
					{
						yield return new KeyValuePair<Guid, Guid>(entry.Key, tag);
					}
				}
			}
		}

		/// <summary>
		/// Gives each parent a new list, so an incremental patch edits the copy while code still
		/// enumerating the old map sees it unchanged.
		/// </summary>
		private static Dictionary<Guid, List<Guid>> CopyTagCache(Dictionary<Guid, List<Guid>> dict)
		{
			Dictionary<Guid, List<Guid>> dictionary = new Dictionary<Guid, List<Guid>>(dict.Count);
			foreach (KeyValuePair<Guid, List<Guid>> current in dict)
			{
				dictionary[current.Key] = new List<Guid>(current.Value);
			}
			return dictionary;
		}

		/// <summary>
		/// The cached path scans every parent's list, so its cost grows with the total number of
		/// links. Each parent whose list holds the tag is yielded once.
		/// </summary>
		public static IEnumerable<Guid> Resolve(Guid tag, CacheBehavior behavior)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader sqlDataReader = Database.Query(EntityTags.ResolveQuery, QueryHint.Default, options | QueryOptions.ReadOnly, new SqlParameter("@Target", tag)))
				{
					while (sqlDataReader.Read())
					{
						yield return sqlDataReader.GetGuid(0);
					}
				}
			}
			else
			{
				foreach (KeyValuePair<Guid, List<Guid>> entry in GetTagsByParent(behavior))
				{
					if (entry.Value.Contains(tag))
					{
						yield return entry.Key;
					}
				}
			}
		}

		private static Dictionary<Guid, List<Guid>> SynchronizeTagToParentCache(object state, Dictionary<Guid, List<Guid>> current)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			Dictionary<Guid, List<Guid>> dict = current;
			// An @Since of 0 requests the full table when no map exists yet. Otherwise only
			// changes after the stored timestamp are requested.
			SqlDataReader sqlDataReader = Database.Query(EntityTags.SynchronizeQuery, QueryHint.Default, (options | QueryOptions.ReadOnly | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@Since", current == null ? 0L : lastModification));
			try
			{
				if (!sqlDataReader.Read())
				{
					throw new DalUnexpectedException("[Server.Cache.Synchronize('Server.EntityTag')] returned no data");
				}
				lastModification = sqlDataReader.GetInt64(0);
				// The map is patched only when the server's flag is set and a previous map exists.
				// Otherwise the rows rebuild it from empty.
				bool incremental = sqlDataReader.GetBoolean(1) && current != null;
				if (!sqlDataReader.NextResult())
				{
					// The timestamp was already advanced but no changes were applied, so it is
					// reset to force a full load on the next sync.
					lastModification = 0L;
					throw new DalUnexpectedException("[Server.Cache.GetChangeset('Server.EntityTag')] returned no data");
				}
				int rows = 0;
				while (sqlDataReader.Read())
				{
					// The new map is created only when the first row arrives, so an incremental
					// sync with no rows returns current itself.
					if (rows++ == 0)
					{
						dict = (incremental ? CopyTagCache(current) : new Dictionary<Guid, List<Guid>>((current == null) ? 0 : current.Count));
					}
					Guid parent = sqlDataReader.GetGuid(0);
					Guid tag = sqlDataReader.GetGuid(1);
					// 'I' or 'U' adds the tag, and any other code removes it. Example: with
					// current {P:[A,B]}, an incremental row (P,B,'D') gives {P:[A]}, and a later
					// (P,A,'D') empties the list and drops P.
					switch (sqlDataReader.GetString(2)[0])
					{
					case 'I':
					case 'U':
					{
						List<Guid> tags;
						if (!dict.TryGetValue(parent, out tags))
						{
							dict[parent] = tags = new List<Guid>(1);
						}
						tags.Add(tag);
						break;
					}
					default:
					{
						List<Guid> tags;
						if (dict.TryGetValue(parent, out tags))
						{
							tags.Remove(tag);
							if (tags.Count == 0)
							{
								dict.Remove(parent);
							}
						}
						break;
					}
					}
				}
				// A full sync that returns no rows replaces the previous map with an empty one.
				if (rows == 0 && !incremental)
				{
					dict = new Dictionary<Guid, List<Guid>>();
				}
			}
			finally
			{
				if (sqlDataReader != null)
				{
					sqlDataReader.Dispose();
				}
			}
			return dict;
		}

		public static Boolean Remove(EntityTag data)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			// Returns true when at least one matching row was deleted and false when the link did
			// not exist.
			return Database.Execute(EntityTags.RemoveStatement, options, new SqlParameter("@Target", data.Parent), new SqlParameter("@Tag", data.Tag)) > 0;
		}

		public static void Add(EntityTag data)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			// Zero affected rows is raised as a DalUnexpectedException.
			if (Database.Execute(EntityTags.InsertStatement, options, new SqlParameter("@Target", data.Parent), new SqlParameter("@Tag", data.Tag)) == 0)
			{
				throw new DalUnexpectedException();
			}
		}
	}
}
