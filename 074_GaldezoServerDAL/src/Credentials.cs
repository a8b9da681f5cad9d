using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GaldezoMember = Galdezo.Server.DAL.Credential;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public static class Credentials
	{
		static Credentials()
		{
			InsertQuery = "INSERT INTO [" + GaldezoMember.DataTable + "] ([" + GaldezoMember.DataColumnID + "],[" + GaldezoMember.DataColumnParent + "],[" + GaldezoMember.DataColumnName + "],[" + GaldezoMember.DataColumnType + "],[" + GaldezoMember.DataColumnUsername + "],[" + GaldezoMember.DataColumnPassword + "],[" + GaldezoMember.DataColumnDescription + "],[" + GaldezoMember.DataColumnSettings + "]) VALUES (@pID,@pParent,@pName,@pType,@pUsername,@pPassword,@pDescription,@pSettings); SELECT @@DBTS";
			ListQuery = "SELECT [" + GaldezoMember.DataColumnID + "],[" + GaldezoMember.DataColumnParent + "],[" + GaldezoMember.DataColumnName + "],[" + GaldezoMember.DataColumnType + "],[" + GaldezoMember.DataColumnUsername + "],[" + GaldezoMember.DataColumnPassword + "],[" + GaldezoMember.DataColumnDescription + "],[" + GaldezoMember.DataColumnSettings + "]," + GaldezoMember.DataColumnObjectVersion + " FROM [" + GaldezoMember.DataTable + "] WHERE [" + GaldezoMember.DataColumnParent + "]=@parent ORDER BY [" + GaldezoMember.DataColumnName + "] ASC";
			DetailByIDQuery = "SELECT [" + GaldezoMember.DataColumnID + "],[" + GaldezoMember.DataColumnParent + "],[" + GaldezoMember.DataColumnName + "],[" + GaldezoMember.DataColumnType + "],[" + GaldezoMember.DataColumnUsername + "],[" + GaldezoMember.DataColumnPassword + "],[" + GaldezoMember.DataColumnDescription + "],[" + GaldezoMember.DataColumnSettings + "]," + GaldezoMember.DataColumnObjectVersion + " FROM [" + GaldezoMember.DataTable + "] WHERE [" + GaldezoMember.DataColumnID + "]=@id";
			DetailByParentAndNameQuery = "SELECT [" + GaldezoMember.DataColumnID + "],[" + GaldezoMember.DataColumnParent + "],[" + GaldezoMember.DataColumnName + "],[" + GaldezoMember.DataColumnType + "],[" + GaldezoMember.DataColumnUsername + "],[" + GaldezoMember.DataColumnPassword + "],[" + GaldezoMember.DataColumnDescription + "],[" + GaldezoMember.DataColumnSettings + "]," + GaldezoMember.DataColumnObjectVersion + " FROM [" + GaldezoMember.DataTable + "] WHERE [" + GaldezoMember.DataColumnParent + "]=@parent AND [" + GaldezoMember.DataColumnName + "]=@name";
			SyncQuery = "SELECT CAST(@@DBTS AS bigint),CAST(0 AS bit); SELECT [" + GaldezoMember.DataColumnID + "],[Operation],[" + GaldezoMember.DataColumnParent + "],[" + GaldezoMember.DataColumnName + "],[" + GaldezoMember.DataColumnType + "],[" + GaldezoMember.DataColumnUsername + "],[" + GaldezoMember.DataColumnPassword + "],[" + GaldezoMember.DataColumnDescription + "],[" + GaldezoMember.DataColumnSettings + "]," + GaldezoMember.DataColumnObjectVersion + " FROM [" + GaldezoMember.DataChangeTable + "] WHERE [" + GaldezoMember.DataColumnObjectVersion + "]>@ts ORDER BY [" + GaldezoMember.DataColumnObjectVersion + "] ASC";
			UpdateQuery = "UPDATE [" + GaldezoMember.DataTable + "] SET {0} WHERE [" + GaldezoMember.DataColumnID + "]=@id";
			DeleteQuery = "DELETE FROM [" + GaldezoMember.DataTable + "] WHERE [" + GaldezoMember.DataColumnID + "]=@id";

			_Data = new CacheSynchronizer<Dictionary<Guid, GaldezoMember>>(_syncData);
		}

		private static readonly string InsertQuery;
		private static readonly string ListQuery;
		private static readonly string DetailByIDQuery;
		private static readonly string DetailByParentAndNameQuery;
		private static readonly string SyncQuery;
		private static readonly string UpdateQuery;
		private static readonly string DeleteQuery;

		private static Dictionary<Guid, GaldezoMember> _GetSynchronizedData(CacheBehavior behavior)
		{
			Dictionary<Guid, GaldezoMember> data = CacheScope.Current?.Get("Credentials", ref behavior, () => _Data.Value(ref behavior));

			if (data != null)
			{
				return data;
			}

			return _Data.Value(behavior);
		}
		private static long _SyncTime;

		private static readonly CacheSynchronizer<Dictionary<Guid, GaldezoMember>> _Data;

		public static void Add(GaldezoMember data)
		{
			QueryOptions option;
			string query = InsertQuery;

			CacheScope.Process(out option);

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

			data.ObjectVersion = 0;
			data.Commit();
		}

		public static GaldezoMember Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			QueryOptions option;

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

			Dictionary<Guid, GaldezoMember> data = _GetSynchronizedData(behavior);

			GaldezoMember item;
			return data.TryGetValue(id, out item) ? item.Instance<GaldezoMember>(access) : null;
		}
		public static GaldezoMember Get(Guid parent, string name, CacheBehavior behavior, CacheAccess access)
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
				foreach (KeyValuePair<Guid, GaldezoMember> valuePair in _GetSynchronizedData(behavior))
				{
					if (parent.Equals(valuePair.Value.Parent) && name.Equals(valuePair.Value.Name, StringComparison.OrdinalIgnoreCase))
					{
						return valuePair.Value.Instance<GaldezoMember>(access);
					}
				}
			}

			return null;
		}
		public static IEnumerable<GaldezoMember> List(Guid parent, CacheBehavior behavior, CacheAccess access)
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
				foreach (GaldezoMember valuePair in _GetSynchronizedData(behavior).Values)
				{
					if (!parent.Equals(valuePair.Parent))
					{
						continue;
					}

					yield return valuePair.Instance<GaldezoMember>(access);
				}
			}
		}
		private static GaldezoMember _FromReaderAccess(SqlDataReader reader, CacheAccess access)
		{
			GaldezoMember data = new GaldezoMember(reader.GetGuid(0))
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

			return data.InstanceSelf<GaldezoMember>(access);
		}

		private static Dictionary<Guid, GaldezoMember> _syncData(object tag, Dictionary<Guid, GaldezoMember> data)
		{
			QueryOptions option;

			CacheScope.Process(out option);

			using (SqlDataReader reader = Database.Query(SyncQuery, QueryHint.Default, (option | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@ts", data != null ? _SyncTime : 0)))
			{
				if (!reader.Read())
				{
					throw new Galdezo.DAL.DalUnexpectedException("Invalid result");
				}

				_SyncTime = reader.GetInt64(0);

				bool incremental = reader.GetBoolean(1) && data != null;

				if (!reader.NextResult())
				{
					_SyncTime = 0;
					throw new Galdezo.DAL.DalUnexpectedException("Missing result");
				}

				int read = 0;

				while (reader.Read())
				{
					if (read++ == 0)
					{
						data = incremental ? new Dictionary<Guid, GaldezoMember>(data) : new Dictionary<Guid, GaldezoMember>(data != null ? data.Count : 0);
					}

					Guid id = reader.GetGuid(0);

					switch (reader.GetString(1)[0])
					{
					case 'I':
					case 'U':
						data[id] = new GaldezoMember(id)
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

				if (read == 0 && !incremental)
				{
					data = new Dictionary<Guid, GaldezoMember>();
				}
			}

			return data;
		}

		public static void Modify(GaldezoMember data)
		{
			QueryOptions option;

			ICollection<string> changed = data.Changed();

			if (changed.Count == 0)
			{
				return;
			}

			string query = UpdateQuery;
			QueryBuilder queryBuilder = new QueryBuilder(query, new SqlParameter("@id", data.ID));

			if (changed.Contains(GaldezoMember.DataColumnName))
				queryBuilder.AddValue(GaldezoMember.DataColumnName, data.Name);
			if (changed.Contains(GaldezoMember.DataColumnUsername))
				queryBuilder.AddValue(GaldezoMember.DataColumnUsername, data.Username);
			if (changed.Contains(GaldezoMember.DataColumnPassword))
				queryBuilder.AddValue(GaldezoMember.DataColumnPassword, (object) data.Password ?? DBNull.Value);
			if (changed.Contains(GaldezoMember.DataColumnDescription))
				queryBuilder.AddValue(GaldezoMember.DataColumnDescription, (object) data.Description ?? DBNull.Value);
			if (changed.Contains(GaldezoMember.DataColumnSettings))
				queryBuilder.AddValue(GaldezoMember.DataColumnSettings, (object) data.Settings ?? DBNull.Value);

			CacheScope.Process(out option);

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

			return Database.Execute(query, option, new SqlParameter("@id", id)) > 0;
		}
	}
}
