/*
 * Keeps device session rows from the DeviceSessions table readable either straight from the
 * database or from a shared in-memory dictionary keyed by Id. The dictionary is built and
 * refreshed by Synchronize, which replays rows from the DeviceSessionsChanged table newer than a
 * stored timestamp. Readers call CacheScope.Process first; a resulting Bypass behavior sends them
 * to SQL, and any other behavior sends them to the dictionary via Full. Writes (Set, Logout) go
 * only to the database, and the dictionary picks them up on a later synchronization.
 */
using Galdezo.Cache; // CacheSynchronizer, CacheAccess, CacheBehavior
using Galdezo.DAL; // DataObject, QueryHint, QueryOptions, CacheScope, Database
using System; // Guid
using System.Collections.Generic; // Dictionary, IEnumerable
using System.Data.SqlClient; // SqlDataReader, SqlParameter

namespace Galdezo.Server.DAL
{
	/// <summary>
	/// Data access for device sessions.
	/// </summary>
	public class DeviceSessions
	{
		#region variables

		private static long changedTimestamp;
		private static readonly CacheSynchronizer<Dictionary<Guid, DeviceSession>> cache = new CacheSynchronizer<Dictionary<Guid, DeviceSession>>(Synchronize);
		private static readonly string QueryById = "SELECT [Id],[Parent],[Session],[SessionID],[UserName],[RemoteIP],[Language],[ParentSession],[Timestamp] FROM [DeviceSessions] WHERE [Id] = @Id";
		private static readonly string QueryBySession = "SELECT [Id],[Parent],[Session],[SessionID],[UserName],[RemoteIP],[Language],[ParentSession],[Timestamp] FROM [DeviceSessions] WHERE [Session] = @Session";
		/// <summary>
		/// Rows with neither a user name nor a remote IP sort under the literal 'zzzz', after most
		/// named rows; ties are broken by RemoteIP descending.
		/// </summary>
		private static readonly string QueryByParent = "SELECT [Id],[Parent],[Session],[SessionID],[UserName],[RemoteIP],[Language],[ParentSession],[Timestamp] FROM [DeviceSessions] WHERE [Parent] = @Parent ORDER BY COALESCE([UserName], [RemoteIP], 'zzzz'), [RemoteIP] DESC";
		private static readonly string QueryLoggedOn = "SELECT [Id],[Parent],[Session],[SessionID],[UserName],[RemoteIP],[Language],[ParentSession],[Timestamp] FROM [DeviceSessions] WHERE [Session] = @Workspace ORDER BY COALESCE([UserName], [RemoteIP], 'zzzz'), [RemoteIP] DESC";
		/// <summary>
		/// Two result sets in one batch. The first gives the new high-water mark, falling back to
		/// the passed timestamp when the change table is empty, plus a constant true flag. The
		/// second gives the changes after the old mark, in timestamp order.
		/// </summary>
		private static readonly string QueryChanges = "SELECT COALESCE(MAX([Timestamp]), @Timestamp), CONVERT(bit, 1) FROM [DeviceSessionsChanged]; SELECT [Id],[OperationType],[Parent],[Session],[SessionID],[UserName],[RemoteIP],[Language],[ParentSession],[ObjectVersion] FROM [DeviceSessionsChanged] WHERE [Timestamp] > @Timestamp ORDER BY [Timestamp]";
		private static readonly string QueryLogout = "DELETE FROM [DeviceSessions] WHERE [Parent] = @Parent AND [Session] = @Session";
		private static readonly string QueryInsertOrUpdate = "UPDATE [DeviceSessions] SET [Parent] = @Parent, [Session] = @Session, [SessionID] = @SessionID, [UserName] = @UserName, [RemoteIP] = @RemoteIP, [Language] = @Language, [ParentSession] = @ParentSession WHERE [Id] = @Id; INSERT INTO [DeviceSessions] ([Id],[Parent],[Session],[SessionID],[UserName],[RemoteIP],[Language],[ParentSession]) SELECT @Id, @Parent, @Session, @SessionID, @UserName, @RemoteIP, @Language, @ParentSession WHERE NOT EXISTS (SELECT 1 FROM [DeviceSessions] WHERE [Id] = @Id); SELECT @Id";

		#endregion variables

		#region methods

		/// <summary>
		/// Looks the dictionary up through the current cache scope under a fixed key. It reads the
		/// synchronizer directly when there is no scope or the scope yields null, using the
		/// behavior value as possibly changed by the scope's Get.
		/// </summary>
		private static Dictionary<Guid, DeviceSession> Full(CacheBehavior behavior)
		{
			CacheBehavior cacheBehavior = behavior;
			Dictionary<Guid, DeviceSession> result = CacheScope.Current?.Get<Dictionary<Guid, DeviceSession>>("Galdezo.Server.DAL/DeviceSessions.Full()", ref cacheBehavior, () => cache.Value(ref cacheBehavior));
			if (result == null)
			{
				result = cache.Value(cacheBehavior);
			}
			return result;
		}

		/// <summary>
		/// Returns null when no row or entry has the given Id; cached hits are passed through
		/// Instance with the caller's access.
		/// </summary>
		public static DeviceSession Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(QueryById, QueryHint.SingleResultSet, options | QueryOptions.None, new SqlParameter("@Id", id)))
				{
					DeviceSession session;
					if (reader.Read() && (session = ReadSession(reader, access)) != null)
					{
						return session;
					}
				}
			}
			else
			{
				DeviceSession session;
				if (Full(behavior).TryGetValue(id, out session))
				{
					return session.Instance<DeviceSession>(access);
				}
			}
			return null;
		}

		/// <summary>
		/// Matches on the Session column, not Id. When several sessions share it, the cache path
		/// returns whichever comes first in dictionary enumeration, which has no defined order.
		/// </summary>
		public static DeviceSession GetBySession(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(QueryBySession, QueryHint.SingleResultSet, options | QueryOptions.None, new SqlParameter("@Session", id)))
				{
					if (reader.Read())
					{
						return ReadSession(reader, access);
					}
				}
			}
			else
			{
				foreach (DeviceSession session in Full(behavior).Values)
				{
					if (session.Session.Equals(id))
					{
						return session.Instance<DeviceSession>(access);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Runs lazily: Process and the query happen only when the sequence is enumerated, and the
		/// reader stays open until enumeration ends. Only the database path applies the ORDER BY;
		/// cached results come in dictionary order.
		/// </summary>
		public static IEnumerable<DeviceSession> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(QueryByParent, QueryHint.Default, options | QueryOptions.None, new SqlParameter("@Parent", parent)))
				{
					while (reader.Read())
					{
						yield return ReadSession(reader, access);
					}
				}
			}
			else
			{
				foreach (DeviceSession session in Full(behavior).Values)
				{
					if (parent.Equals(session.Parent))
					{
						yield return session.Instance<DeviceSession>(access);
					}
				}
			}
		}

		/// <summary>
		/// Always queries the database, whatever the behavior, filtering rows whose Session column
		/// equals the workspace.
		/// </summary>
		public static IEnumerable<DeviceSession> LoggedOn(Guid workspace, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			using (SqlDataReader reader = Database.Query(QueryLoggedOn, QueryHint.Default, options | QueryOptions.None, new SqlParameter("@Workspace", workspace)))
			{
				while (reader.Read())
				{
					yield return ReadSession(reader, access);
				}
			}
		}

		/// <summary>
		/// Column indexes follow the shared SELECT list: 0–3 are required, 4–7 may be NULL, and 8
		/// is the row version.
		/// </summary>
		private static DeviceSession ReadSession(SqlDataReader reader, CacheAccess access)
		{
			DeviceSession session = new DeviceSession(reader.GetGuid(0))
			{
				Parent = reader.GetGuid(1),
				Session = reader.GetGuid(2),
				SessionID = reader.GetInt32(3)
			};
			session.UserName = !reader.IsDBNull(4) ? reader.GetString(4) : null;
			session.RemoteIP = !reader.IsDBNull(5) ? reader.GetString(5) : null;
			session.Language = !reader.IsDBNull(6) ? reader.GetString(6) : null;
			session.ParentSession = !reader.IsDBNull(7) ? reader.GetGuid(7) : (Guid?)null;
			session.ObjectVersion = reader.GetTimestamp(8);
			return session.InstanceSelf<DeviceSession>(access);
		}

		private static Dictionary<Guid, DeviceSession> Synchronize(object state, Dictionary<Guid, DeviceSession> current)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			Dictionary<Guid, DeviceSession> result = current;
			using (SqlDataReader reader = Database.Query(QueryChanges, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@Timestamp", (current != null) ? changedTimestamp : 0L)))
			{
				if (!reader.Read())
				{
					throw new DalUnexpectedException("Failed to read first result of DeviceSessionsChanged");
				}
				// The mark is stored before the rows are read, so an exception while reading rows
				// still advances it.
				changedTimestamp = reader.GetInt64(0);
				bool incremental = reader.GetBoolean(1) && current != null;
				if (!reader.NextResult())
				{
					// Resetting to 0 makes the next call with a non-null current re-read all
					// change rows from the start.
					changedTimestamp = 0L;
					throw new DalUnexpectedException("Failed to read second result of DeviceSessionsChanged");
				}
				int count = 0;
				while (reader.Read())
				{
					// The dictionary is copied only once a change row arrives, so existing readers
					// of current never see it modified. Incremental passes copy current; otherwise
					// the dictionary starts empty, sized to current's count.
					if (count++ == 0)
					{
						result = (incremental ? new Dictionary<Guid, DeviceSession>(current) : new Dictionary<Guid, DeviceSession>((current != null) ? current.Count : 0));
					}
					Guid id = reader.GetGuid(0);
					// 'I' and 'U' both replace the whole entry; any other operation code removes
					// the Id.
					char operation = reader.GetString(1)[0];
					if (operation == 'I' || operation == 'U')
					{
						DeviceSession session = new DeviceSession(id)
						{
							Parent = reader.GetGuid(2),
							Session = reader.GetGuid(3),
							SessionID = reader.GetInt32(4)
						};
						session.UserName = !reader.IsDBNull(5) ? reader.GetString(5) : null;
						session.RemoteIP = !reader.IsDBNull(6) ? reader.GetString(6) : null;
						session.Language = !reader.IsDBNull(7) ? reader.GetString(7) : null;
						session.ParentSession = !reader.IsDBNull(8) ? reader.GetGuid(8) : (Guid?)null;
						session.ObjectVersion = reader.GetTimestamp(9);
						result[id] = session;
					}
					else
					{
						result.Remove(id);
					}
				}
				// A full pass with no change rows yields an empty dictionary. An incremental pass
				// with no rows returns current itself.
				if (count == 0 && !incremental)
				{
					result = new Dictionary<Guid, DeviceSession>();
				}
			}
			return result;
		}

		/// <summary>
		/// Null strings and a missing ParentSession are sent as DBNull so the columns store NULL.
		/// </summary>
		public static Guid Set(DeviceSession data)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			SqlParameter[] parameters = new SqlParameter[]
			{
				new SqlParameter("@Id", data.ID),
				new SqlParameter("@Parent", data.Parent),
				new SqlParameter("@Session", data.Session),
				new SqlParameter("@SessionID", data.SessionID),
				new SqlParameter("@UserName", (object)data.UserName ?? DBNull.Value),
				new SqlParameter("@RemoteIP", (object)data.RemoteIP ?? DBNull.Value),
				new SqlParameter("@Language", (object)data.Language ?? DBNull.Value),
				new SqlParameter("@ParentSession", data.ParentSession.HasValue ? (object)data.ParentSession.Value : DBNull.Value)
			};
			return Database.ExecuteScalar<Guid>(QueryInsertOrUpdate, options, parameters);
		}

		public static bool Logout(Guid parent, Guid session)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			// True when at least one row matching both parent and session was deleted.
			return Database.Execute(QueryLogout, options, new SqlParameter("@Parent", parent), new SqlParameter("@Session", session)) > 0;
		}

		#endregion methods
	}
}
