/*
 * Reads and writes credential records in one SQL Server table, with insert, lookup by ID or by
 * parent and name, listing by parent, partial update and delete. Each read either goes straight to
 * the database when the resolved CacheBehavior is Bypass, or searches an in-memory dictionary
 * keyed by ID. That dictionary is kept by a CacheSynchronizer whose callback, _syncData, pulls
 * rows from a change table newer than the timestamp stored in _SyncTime. Every operation first
 * calls CacheScope.Process to get the QueryOptions passed to Database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Credential = Galdezo.Server.DAL.Credential;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public static class Credentials
	{
		static Credentials()
		{
			// The SQL text is built once from Credential's table and column names. The readers
			// depend on the column order: ID, Parent, Name, Type, Username, Password, Description,
			// Settings, then ObjectVersion. SyncQuery puts Operation at ordinal 1, so every later
			// column in it sits one place after its position in the detail queries.
			InsertQuery = "INSERT INTO [" + Credential.DataTable + "] ([" + Credential.DataColumnID + "],[" + Credential.DataColumnParent + "],[" + Credential.DataColumnName + "],[" + Credential.DataColumnType + "],[" + Credential.DataColumnUsername + "],[" + Credential.DataColumnPassword + "],[" + Credential.DataColumnDescription + "],[" + Credential.DataColumnSettings + "]) VALUES (@pID,@pParent,@pName,@pType,@pUsername,@pPassword,@pDescription,@pSettings); SELECT @@DBTS";
			ListQuery = "SELECT [" + Credential.DataColumnID + "],[" + Credential.DataColumnParent + "],[" + Credential.DataColumnName + "],[" + Credential.DataColumnType + "],[" + Credential.DataColumnUsername + "],[" + Credential.DataColumnPassword + "],[" + Credential.DataColumnDescription + "],[" + Credential.DataColumnSettings + "]," + Credential.DataColumnObjectVersion + " FROM [" + Credential.DataTable + "] WHERE [" + Credential.DataColumnParent + "]=@parent ORDER BY [" + Credential.DataColumnName + "] ASC";
			DetailByIDQuery = "SELECT [" + Credential.DataColumnID + "],[" + Credential.DataColumnParent + "],[" + Credential.DataColumnName + "],[" + Credential.DataColumnType + "],[" + Credential.DataColumnUsername + "],[" + Credential.DataColumnPassword + "],[" + Credential.DataColumnDescription + "],[" + Credential.DataColumnSettings + "]," + Credential.DataColumnObjectVersion + " FROM [" + Credential.DataTable + "] WHERE [" + Credential.DataColumnID + "]=@id";
			DetailByParentAndNameQuery = "SELECT [" + Credential.DataColumnID + "],[" + Credential.DataColumnParent + "],[" + Credential.DataColumnName + "],[" + Credential.DataColumnType + "],[" + Credential.DataColumnUsername + "],[" + Credential.DataColumnPassword + "],[" + Credential.DataColumnDescription + "],[" + Credential.DataColumnSettings + "]," + Credential.DataColumnObjectVersion + " FROM [" + Credential.DataTable + "] WHERE [" + Credential.DataColumnParent + "]=@parent AND [" + Credential.DataColumnName + "]=@name";
			SyncQuery = "SELECT CAST(@@DBTS AS bigint),CAST(0 AS bit); SELECT [" + Credential.DataColumnID + "],[Operation],[" + Credential.DataColumnParent + "],[" + Credential.DataColumnName + "],[" + Credential.DataColumnType + "],[" + Credential.DataColumnUsername + "],[" + Credential.DataColumnPassword + "],[" + Credential.DataColumnDescription + "],[" + Credential.DataColumnSettings + "]," + Credential.DataColumnObjectVersion + " FROM [" + Credential.DataChangeTable + "] WHERE [" + Credential.DataColumnObjectVersion + "]>@ts ORDER BY [" + Credential.DataColumnObjectVersion + "] ASC";
			// {0} is left open for the SET assignments that Modify adds through QueryBuilder.
			UpdateQuery = "UPDATE [" + Credential.DataTable + "] SET {0} WHERE [" + Credential.DataColumnID + "]=@id";
			DeleteQuery = "DELETE FROM [" + Credential.DataTable + "] WHERE [" + Credential.DataColumnID + "]=@id";

			// The synchronizer is created after the query strings are assigned because its
			// callback uses SyncQuery.
			_Data = new CacheSynchronizer<Dictionary<Guid, Credential>>(_syncData);
		}

		private static readonly string InsertQuery;
		private static readonly string ListQuery;
		private static readonly string DetailByIDQuery;
		private static readonly string DetailByParentAndNameQuery;
		private static readonly string SyncQuery;
		private static readonly string UpdateQuery;
		private static readonly string DeleteQuery;

		private static Dictionary<Guid, Credential> _GetSynchronizedData(CacheBehavior behavior)
		{
			// A current CacheScope can hold its own "Credentials" entry and may change behavior
			// through the ref. If there is no scope or the scope returns null, the call falls back
			// to the shared synchronizer.
			Dictionary<Guid, Credential> data = CacheScope.Current?.Get("Credentials", ref behavior, () => _Data.Value(ref behavior));

			if (data != null)
			{
				return data;
			}

			return _Data.Value(behavior);
		}
		private static long _SyncTime;

		private static readonly CacheSynchronizer<Dictionary<Guid, Credential>> _Data;

		public static void Add(Credential data)
		{
			QueryOptions option;
			string query = InsertQuery;

			CacheScope.Process(out option);

			// A null Password, Description or Settings is sent as DBNull so the column is stored
			// as NULL. Username is passed as it stands.
			Database.Execute(query, option, 
				new SqlParameter("@pID", data.ID),
				new SqlParameter("@pParent", data.Parent),
				new SqlParameter("@pName", data.Name),
				new SqlParameter("@pType", data.Type),
				new SqlParameter("@pUsername", data.Username),
				new SqlParameter("@pPassword", (object) data.Password ?? DBNull.Value),
				new SqlParameter("@pDescription", (object) data.Description ?? DBNull.Value),
				new SqlParameter("@pSettings", (object) data.Settings ?? DBNull.Value)
			);

			// After the insert, the object is marked as committed with version 0, so its pending
			// changes are cleared.
			data.ObjectVersion = 0;
			data.Commit();
		}

		public static Credential Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions option;

			// Process can rewrite both behavior and access, so the Bypass test below uses the
			// resolved values.
			CacheScope.Process(ref behavior, ref access, out option);

			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(DetailByIDQuery, QueryHint.Default, option | QueryOptions.None, new SqlParameter("@id", id)))
				{
					if (reader.Read())
					{
						return _FromReaderAccess(reader, access);
					}
				}

				return null;
			}

			Dictionary<Guid, Credential> data = _GetSynchronizedData(behavior);

			Credential item;
			// A missing ID returns null, not an exception.
			return data.TryGetValue(id, out item) ? item.Instance<Credential>(access) : null;
		}
		public static Credential Get(Guid parent, string name, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions option;

			CacheScope.Process(ref behavior, ref access, out option);

			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(DetailByParentAndNameQuery, QueryHint.Default, option | QueryOptions.None, new SqlParameter("@parent", parent), new SqlParameter("@name", name)))
				{
					if (reader.Read())
					{
						return _FromReaderAccess(reader, access);
					}
				}
			}
			else
			{
				// This is a linear scan that compares Parent exactly and Name without regard to
				// case. The first match found in dictionary order is returned.
				foreach (KeyValuePair<Guid, Credential> valuePair in _GetSynchronizedData(behavior))
				{
					if (parent.Equals(valuePair.Value.Parent) && name.Equals(valuePair.Value.Name, StringComparison.OrdinalIgnoreCase))
					{
						return valuePair.Value.Instance<Credential>(access);
					}
				}
			}

			return null;
		}
		/// <summary>
		/// This is an iterator, so Process and the query run only when enumeration starts, and the
		/// reader stays open until enumeration ends. The bypass path is sorted by name, while the
		/// cached path follows dictionary order.
		/// </summary>
		public static IEnumerable<Credential> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions option;

			CacheScope.Process(ref behavior, ref access, out option);

			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(ListQuery, QueryHint.Default, option | QueryOptions.None, new SqlParameter("@parent", parent)))
				{
					while (reader.Read())
					{
						yield return _FromReaderAccess(reader, access);
					}
				}
			}
			else
			{
				foreach (Credential valuePair in _GetSynchronizedData(behavior).Values)
				{
					if (!parent.Equals(valuePair.Parent))
					{
						continue;
					}

					yield return valuePair.Instance<Credential>(access);
				}
			}
		}
		private static Credential _FromReaderAccess(SqlDataReader reader, CacheAccess access)
		{
			// Ordinals 0 to 8 follow the select list of the list and detail queries. Columns 4 to
			// 7 may be NULL and map to null.
			Credential data = new Credential(reader.GetGuid(0))
			{
				Parent = reader.GetGuid(1),
				Name = reader.GetString(2),
				Type = reader.GetByte(3),
						
				Username = reader.IsDBNull(4) ? null : reader.GetString(4),
				Password = reader.IsDBNull(5) ? null : reader.GetString(5),
				Description = reader.IsDBNull(6) ? null : reader.GetString(6),
				Settings = reader.IsDBNull(7) ? null : reader.GetString(7),
						
				ObjectVersion = reader.GetTimestamp(8)
			};

			return data.InstanceSelf<Credential>(access);
		}

		private static Dictionary<Guid, Credential> _syncData(object tag, Dictionary<Guid, Credential> data)
		{
			QueryOptions option;

			CacheScope.Process(out option);

			using (SqlDataReader reader = Database.Query(SyncQuery, QueryHint.Default, (option | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@ts", data != null ? _SyncTime : 0)))
			{
				if (!reader.Read())
				{
					throw new Galdezo.DAL.DalUnexpectedException("Invalid result");
				}

				// The new timestamp is stored before the change rows are read.
				_SyncTime = reader.GetInt64(0);

				// The incremental form needs both a true flag from the first result set and an
				// earlier dictionary to extend.
				bool incremental = reader.GetBoolean(1) && data != null;

				if (!reader.NextResult())
				{
					// Resetting the timestamp to 0 makes the next sync read from the start.
					_SyncTime = 0;
					throw new Galdezo.DAL.DalUnexpectedException("Missing result");
				}

				int read = 0;

				while (reader.Read())
				{
					if (read++ == 0)
					{
						// A new dictionary is made only once a row arrives, so a dictionary
						// already handed to readers is never changed in place. In the incremental
						// case it is a copy of the old one. Otherwise it starts empty, with room
						// for the old count.
						data = incremental ? new Dictionary<Guid, Credential>(data) : new Dictionary<Guid, Credential>(data != null ? data.Count : 0);
					}

					Guid id = reader.GetGuid(0);

					// 'I' and 'U' store the row, replacing any entry with the same ID. Any other
					// code removes the ID, and removing an absent ID does nothing.
					switch (reader.GetString(1)[0])
					{
					case 'I':
					case 'U':
						data[id] = new Credential(id)
						{
							Parent = reader.GetGuid(2),
							Name = reader.GetString(3),
							Type = reader.GetByte(4),

							Username = reader.IsDBNull(5) ? null : reader.GetString(5),
							Password = reader.IsDBNull(6) ? null : reader.GetString(6),
							Description = reader.IsDBNull(7) ? null : reader.GetString(7),
							Settings = reader.IsDBNull(8) ? null : reader.GetString(8),

							ObjectVersion = reader.GetTimestamp(9)
						};
						break;
					default:
						data.Remove(id);
						break;
					}
				}

				// If no rows arrived and the sync is not incremental, an empty dictionary is
				// returned. If no rows arrived and it is incremental, the earlier dictionary is
				// returned unchanged.
				if (read == 0 && !incremental)
				{
					data = new Dictionary<Guid, Credential>();
				}
			}

			return data;
		}

		public static void Modify(Credential data)
		{
			QueryOptions option;

			// Changed lists the column names that differ from the committed state. If it is empty,
			// no SQL is sent.
			ICollection<string> changed = data.Changed();

			if (changed.Count == 0)
			{
				return;
			}

			string query = UpdateQuery;
			QueryBuilder queryBuilder = new QueryBuilder(query, new SqlParameter("@id", data.ID));

			// Only Name, Username, Password, Description and Settings are written, and each only
			// when it is listed as changed. Null Password, Description and Settings become NULL.
			if (changed.Contains(Credential.DataColumnName))
				queryBuilder.AddValue(Credential.DataColumnName, data.Name);
			if (changed.Contains(Credential.DataColumnUsername))
				queryBuilder.AddValue(Credential.DataColumnUsername, data.Username);
			if (changed.Contains(Credential.DataColumnPassword))
				queryBuilder.AddValue(Credential.DataColumnPassword, (object) data.Password ?? DBNull.Value);
			if (changed.Contains(Credential.DataColumnDescription))
				queryBuilder.AddValue(Credential.DataColumnDescription, (object) data.Description ?? DBNull.Value);
			if (changed.Contains(Credential.DataColumnSettings))
				queryBuilder.AddValue(Credential.DataColumnSettings, (object) data.Settings ?? DBNull.Value);

			CacheScope.Process(out option);

			// If no row matched the ID, Commit is skipped, so the changes stay pending on the
			// object.
			if (Database.Execute(queryBuilder.ToString(), option, queryBuilder.Parameters) == 0)
			{
				return;
			}

			data.Commit();
		}
		public static bool Remove(Guid id)
		{
			QueryOptions option;
			string query = DeleteQuery;

			CacheScope.Process(out option);

			// Returns true when at least one row was deleted, and false when no row had the ID.
			return Database.Execute(query, option, new SqlParameter("@id", id)) > 0;
		}
	}
}
