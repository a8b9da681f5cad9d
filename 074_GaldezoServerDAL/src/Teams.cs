using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	/// <summary>
	/// Includes data access related to the <see cref="Team"/> class.
	/// </summary>
	public static class Teams
	{
		private static long versionCache;
		private static readonly CacheSynchronizer<Dictionary<Guid, Team>> cacheSynchronizer = new CacheSynchronizer<Dictionary<Guid, Team>>(UpdateCache);
		private static readonly string sqlModify = $@"UPDATE 
	dbo.[Team] 
SET 
	[_Date] = SYSUTCDATETIME(), 
	{0}
WHERE 
	[ID] = @ID";
		private static readonly string sqlGet = $@"SELECT 
	[Team].[ID],
	[Team].[Parent],
	[Team].[Icon],
	[Team].[Name],
	[Team].[Description],
	[Team].[_Version]
FROM dbo.[Team]
WHERE 
	[Team].[ID] = @ID";
		private static readonly string sqlList = $@"SELECT 
	[Team].[ID],
	[Team].[Parent],
	[Team].[Icon],
	[Team].[Name],
	[Team].[Description],
	[Team].[_Version]
FROM dbo.[Team]
WHERE 
	[Team].[Parent] = @Parent";
		private static readonly string sqlSynchronize = $@"SET NOCOUNT ON;

-- Version
SELECT @@DBTS;

-- Retrieve initialization indicator
SELECT @Init;

-- Initialize?
IF @Init = 1
	SELECT 
		[Team].[ID] AS [ID],
		[Team].[Parent] AS [Parent],
		[Team].[Icon] AS [Icon],
		[Team].[Name] AS [Name],
		[Team].[Description] AS [Description],
		[Team].[_Version] AS [Timestamp]
	FROM dbo.[Team];

-- Synchronize
ELSE
	SELECT
		[ID],
		[ChangeType],
		[Parent],
		[Icon],
		[Name],
		[Description],
		[Timestamp]
	FROM CHANGETABLE(CHANGES dbo.[Team], @Version) AS CT;";
		private static readonly string sqlRemove = $@"DELETE FROM dbo.[Team] WHERE [ID] = @ID";
		private static Dictionary<Guid, Team> GetCache(CacheBehavior behavior)
		{
			return CacheScope.Current?.Get<Dictionary<Guid, Team>>("Teams", ref behavior, () => cacheSynchronizer.Value(ref behavior)) ?? cacheSynchronizer.Value(behavior);
		}
		/// <summary>
		/// Adds a new <see cref="Team"/>.
		/// </summary>
		/// <param name="data"></param>
		/// <exception cref="ArgumentException"><paramref name="data"/> has already been saved/added.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="data"/> is null.</exception>
		/// <exception cref="DalException">The query could not be executed.</exception>
		/// <exception cref="RelationException">The <see cref="Team.Parent"/> is invalid.</exception>
		/// <exception cref="RelationException">The <see cref="Team.Icon"/> is invalid.</exception>
		/// <exception cref="ValidationException">The <see cref="Team.Name"/> is null or empty.</exception>
		/// <exception cref="ValidationException">The <see cref="Team.Name"/> is longer than 64 characters.</exception>
		/// <exception cref="ValidationException">The <see cref="Team.Description"/> is longer than 128 characters.</exception>
		public static void Add(Team data)
		{
			string sql = $@"DECLARE @O TABLE (_Date DATETIME2);

INSERT INTO dbo.[Team] OUTPUT INSERTED._Date INTO @O (_Date)
SELECT @ID,@Parent,@Icon,@Name,@Description;

SELECT _Date FROM @O;";
			QueryOptions queryOptions;
			SqlParameter[] parameters = new SqlParameter[]
			{
				new SqlParameter("ID", data.ID),
				new SqlParameter("Parent", data.Parent),
				new SqlParameter("Icon", (object)data.Icon ?? DBNull.Value),
				new SqlParameter("Name", data.Name),
				new SqlParameter("Description", (object)data.Description ?? DBNull.Value)
			};
			CacheScope.Process(out queryOptions);
			Database.Execute(sql, queryOptions, parameters);
			data.ObjectVersion = 0;
			data.Commit();
		}
		/// <summary>
		/// Retrieves a specific <see cref="Team"/>.
		/// </summary>
		/// <param name="id">The unique identifier of the team.</param>
		/// <param name="behavior">The behavior to retrieve the data.</param>
		/// <param name="access">The access mode to use when accessing the specific data.</param>
		/// <returns>The team identified by <paramref name="id"/> if found; otherwise null.</returns>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="behavior"/> is not a defined <see cref="CacheBehavior"/>.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="access"/> is not a defined <see cref="CacheAccess"/>.</exception>
		/// <exception cref="DalException">The query could not be executed.</exception>
		/// <exception cref="DalInvalidCastException">Data type translation failed.</exception>
		public static Team Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out QueryOptions queryOptions);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(sqlGet, QueryHint.SingleRow, queryOptions | QueryOptions.None, new SqlParameter("ID", id)))
				{
					if (reader.Read())
						return CreateTeam(reader, access);
				}
				return null;
			}
			else
			{
				Team result;
				if (GetCache(behavior).TryGetValue(id, out result))
					return result.Instance<Team>(access);
				return null;
			}
		}
		/// <summary>
		/// Lists all children.
		/// </summary>
		/// <param name="parent"></param>
		/// <param name="behavior">The behavior to retrieve the data.</param>
		/// <param name="access">The access mode to use when accessing the specific data.</param>
		/// <returns>All teams matching the <paramref name="parent"/>.</returns>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="behavior"/> is not a defined <see cref="CacheBehavior"/>.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="access"/> is not a defined <see cref="CacheAccess"/>.</exception>
		/// <exception cref="DalException">The query could not be executed.</exception>
		/// <exception cref="DalInvalidCastException">Data type translation failed.</exception>
		public static IEnumerable<Team> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out QueryOptions queryOptions);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(sqlList, QueryHint.Default, queryOptions | QueryOptions.None, new SqlParameter("Parent", parent)))
				{
					while (reader.Read())
						yield return CreateTeam(reader, access);
				}
			}
			else
			{
				foreach (Team data in GetCache(behavior).Values)
				{
					if (parent.Equals(data.Parent))
						yield return data.Instance<Team>(access);
				}
			}
		}
		private static Team CreateTeam(SqlDataReader reader, CacheAccess access)
		{
			return new Team(reader.GetGuid(0))
			{
				Parent = reader.GetGuid(1),
				Icon = reader.IsDBNull(2) ? (Guid?)null : reader.GetGuid(2),
				Name = reader.GetString(3),
				Description = !reader.IsDBNull(4) ? reader.GetString(4) : null,
				ObjectVersion = reader.GetTimestamp(5)
			}.InstanceSelf<Team>(access);
		}
		private static Dictionary<Guid, Team> UpdateCache(object arg, Dictionary<Guid, Team> old)
		{
			CacheScope.Process(out QueryOptions queryOptions);
			SqlDataReader reader = Database.Query(sqlSynchronize, QueryHint.Default, (queryOptions | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("Version", old != null ? versionCache : 0));
			Dictionary<Guid, Team> newCache = old;
			using (reader)
			{
				if (!reader.Read())
					throw new DalUnexpectedException("No version data available");
				versionCache = reader.GetInt64(0);
				bool isIncrement = reader.GetBoolean(1) && old != null;
				if (!reader.NextResult())
				{
					versionCache = 0;
					throw new DalUnexpectedException("No result set available");
				}
				int rowCount = 0;
				while (reader.Read())
				{
					if (rowCount++ == 0)
						newCache = isIncrement ? new Dictionary<Guid, Team>(old) : new Dictionary<Guid, Team>(old != null ? old.Count : 0);
					Guid id = reader.GetGuid(0);
					switch (reader.GetString(1)[0])
					{
						case 'D':
						default:
							newCache.Remove(id);
							break;
						case 'I':
						case 'U':
							newCache[id] = new Team(id)
							{
								Parent = reader.GetGuid(2),
								Icon = reader.IsDBNull(3) ? (Guid?)null : reader.GetGuid(3),
								Name = reader.GetString(4),
								Description = !reader.IsDBNull(5) ? reader.GetString(5) : null,
								ObjectVersion = reader.GetTimestamp(6)
							};
							break;
					}
				}
				if (rowCount == 0 && !isIncrement)
					newCache = new Dictionary<Guid, Team>();
			}
			return newCache;
		}
		/// <summary>
		/// Modifies an existing <see cref="Team"/>.
		/// </summary>
		/// <param name="data"></param>
		/// <exception cref="ArgumentNullException"><paramref name="data"/> is null.</exception>
		/// <exception cref="DalException">The query could not be executed.</exception>
		/// <exception cref="RelationException">The <see cref="Team.Icon"/> is invalid.</exception>
		/// <exception cref="ValidationException">The <see cref="Team.Name"/> is null or empty.</exception>
		/// <exception cref="ValidationException">The <see cref="Team.Name"/> is longer than 64 characters.</exception>
		/// <exception cref="ValidationException">The <see cref="Team.Description"/> is longer than 128 characters.</exception>
		public static void Modify(Team data)
		{
			ICollection<string> changed = data.Changed();
			if (changed.Count == 0)
				return;
			QueryBuilder sql = new QueryBuilder(sqlModify, new SqlParameter("ID", data.ID));
			if (changed.Contains("Icon"))
				sql.AddValue("Icon", (object)data.Icon ?? DBNull.Value);
			if (changed.Contains("Name"))
				sql.AddValue("Name", data.Name);
			if (changed.Contains("Description"))
				sql.AddValue("Description", (object)data.Description ?? DBNull.Value);
			CacheScope.Process(out QueryOptions queryOptions);
			if (Database.Execute(sql.ToString(), queryOptions, sql.Parameters) == 0)
				return;
			data.Commit();
		}
		/// <summary>
		/// Removes an existing <see cref="Team"/>.
		/// </summary>
		/// <param name="id">The unique identifier of the team.</param>
		/// <returns>true if the team was found and removed; otherwise false.</returns>
		/// <exception cref="DalException">The query could not be executed.</exception>
		public static bool Remove(Guid id)
		{
			CacheScope.Process(out QueryOptions queryOptions);
			return Database.Execute(sqlRemove, queryOptions, new SqlParameter("ID", id)) > 0;
		}
	}
}
