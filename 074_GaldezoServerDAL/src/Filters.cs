/*
 * Provides data access for filter rows in a SQL Server Filters table. Reads go straight to the
 * database when the cache behavior resolves to Bypass; otherwise they use an in-memory dictionary
 * keyed by ID. That dictionary is rebuilt by _cacheSynchronize, which reads a version counter from
 * Registry plus the rows changed after the last stored tag. Add, Modify and Remove write directly
 * to the database and commit the object, without touching the cached dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Galdezo.DAL;
using Galdezo.Cache;

namespace Galdezo.Server.DAL
{
	public static class Filters
	{
		private static Int64 _versionTag;
		/// <summary>
		/// The synchronizer calls _cacheSynchronize to produce each new dictionary.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<Guid, Filter>> _cache = new CacheSynchronizer<Dictionary<Guid,Filter>>(_cacheSynchronize);
		
		private const String
			_sqlListByParent = @"SELECT [ID],[Parent],[Type],[FilterValue],[FilterOperator],[Settings],[Changed] FROM Filters WHERE Parent=@id",
			_sqlObject = @"SELECT [ID],[Parent],[Type],[FilterValue],[FilterOperator],[Settings],[Changed] FROM Filters WHERE ID=@id",
			_sqlCacheSynchronize = @"DECLARE @VC BIGINT;SELECT @VC = Value FROM Registry WHERE Name='FilterVC';IF @@ROWCOUNT = 0 RAISERROR('ErrorVCInit',16, 1, 'Filters');SELECT @VC,CASE WHEN (@VC <> @VT) THEN 1 ELSE 0 END;SELECT [Type],[ID],[Parent],[Type],[FilterValue],[FilterOperator],[Settings],[Changed] FROM [Filters] WHERE [Type] <> 'D' AND [Changed]>@VT",
			_sqlModify = @"UPDATE Filters SET FilterValue=@Value,FilterOperator=@Operator,[Settings]=@Settings WHERE ID=@ID AND [Changed]=@T",
			_sqlDelete = @"DELETE FROM [Filters] WHERE ID=@id",
			_sqlInsert = @"
INSERT INTO Filters([ID],[Parent],[Type],[FilterValue],[FilterOperator],[Settings]) VALUES(@ID,@Parent,@Type,@Value,@Operator,@Settings);
";

		/// <summary>
		/// Also falls back to the shared cache when a scope exists but its Get returns null.
		/// </summary>
		private static Dictionary<Guid, Filter> _cacheValue(CacheBehavior behavior)
		{
			// Use scoped cache when available, else the shared cache
			return CacheScope.Current?.Get<Dictionary<Guid, Filter>>("Filters", ref behavior, () => _cache.Value(ref behavior)) ?? _cache.Value(behavior);
		}

		private static Dictionary<Guid, Filter> _cacheSynchronize(Object state, Dictionary<Guid, Filter> version)
		{
			// Get options
			CacheScope.Process(out QueryOptions options);

			// Request version tag
			using(SqlDataReader reader = Database.Query(_sqlCacheSynchronize, QueryHint.Default, (options | QueryOptions.ReadOnly | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@VT", version != null ? _versionTag : 0L)))
			{
				// Read version tag
				if(reader.Read() == false) throw new DalUnexpectedException("Execution of version tag query returns no version tag");

				// Store version tag
				_versionTag = reader.GetInt64(0);

				// Get indication if versions differ
				Boolean optionNewVersion = reader.GetBoolean(1) && (version != null);

				// Move to next set
				if(reader.NextResult() == false)
				{
					// Cleared so the next synchronization with an existing dictionary asks for
					// rows changed after 0, rather than trusting a tag whose row set was never
					// read.
					_versionTag = 0;
					throw new DalUnexpectedException("Execution of version tag query returns no registry record");
				}

				// Changed records
				Int32 rows = 0;
				while(reader.Read())
				{
					// Runs on the first changed row only. If the counter moved and a previous
					// dictionary exists, that dictionary is copied and the changes are applied to
					// the copy; the old instance is not mutated. Example: 10 cached entries and 2
					// changed rows give a copy of 10 with 2 replaced or removed. Otherwise the
					// dictionary starts empty, with capacity equal to the previous count.
					if(rows++==0)version = optionNewVersion ? new Dictionary<Guid,Filter>(version) : new Dictionary<Guid,Filter>(version==null ? 0 : version.Count);

					// Store object
					Guid id = reader.GetGuid(0);
					// Only the first character of the change code matters. An empty code string
					// throws here.
					switch(reader.GetString(1)[0])
					{
					// 'I' and 'U' both overwrite the entry, so a duplicate ID simply keeps the
					// last row read.
					case 'I':
					case 'U':
						version[id] = new Filter(id)
						{
							Parent = reader.GetGuid(2),
							Type = reader.GetString(3),
							Value = reader.IsDBNull(4) ? null : reader.GetString(4),
							Operator = reader.GetByte(5),
							Settings = reader.IsDBNull(6) ? null : reader.GetString(6),
							ObjectVersion = reader.GetTimestamp(7)
						};
						break;
					// Any code other than 'I' or 'U' removes the ID. Removing an absent ID does
					// nothing.
					case 'D':
					default:
						version.Remove(id);
						break;
					}
				}

				// Test if not records
				if(rows==0 && !optionNewVersion) version = new Dictionary<Guid,Filter>();
			}

			// Return new version
			return version;
		}
			
		public static void Add(Filter data)
		{
			// The loop body runs once. Options come from the current cache scope.
			for(CacheScope.Process(out QueryOptions options); ;)
			{
				// Insert new filter
				Database.Execute(_sqlInsert, options,
					new SqlParameter("@ID", data.ID),
					new SqlParameter("@Parent", data.Parent),
					new SqlParameter("@Type", data.Type),
					new SqlParameter("@Value", (Object)data.Value ?? DBNull.Value),
					new SqlParameter("@Operator", data.Operator),
					new SqlParameter("@Settings", (Object)data.Settings ?? DBNull.Value));

				// Zero version
				data.ObjectVersion = 0;
				break;
			}

			// Mark object commited
			data.Commit();
		}

		public static Filter Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			// Process may change behavior and access before the branch below is chosen.
			for(CacheScope.Process(ref behavior, ref access, out QueryOptions options); ;)
			{
				if(behavior == CacheBehavior.Bypass)
				{
					using(SqlDataReader reader = Database.Query(_sqlObject, QueryHint.SingleRow, options | QueryOptions.ReadOnly, new SqlParameter("@id", id)))
					{
						// Get first record
						if(reader.Read())
						{
							// Only the first row is used. With no row, control falls through to
							// return null.
							return _read(reader, access);
						}
					}
				}
				else
				{
					// Get cached object
					Filter result;
					if(_cacheValue(behavior).TryGetValue(id, out result))
					{
						return result.Instance<Filter>(access);
					}
				}

				// No such element
				break;
			}
			return null;
		}

		/// <summary>
		/// This is an iterator, so Process and the query run only when enumeration starts. The
		/// reader stays open until enumeration finishes or is disposed.
		/// </summary>
		public static IEnumerable<Filter> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			for(CacheScope.Process(ref behavior, ref access, out QueryOptions options); ;)
			{
				if(behavior == CacheBehavior.Bypass)
				{
					using(SqlDataReader reader = Database.Query(_sqlListByParent, QueryHint.Default, options | QueryOptions.ReadOnly, new SqlParameter("@id", parent)))
					{
						while(reader.Read())
						{
							yield return _read(reader, access);
						}
					}
				}
				else
				{
					// Scans every cached filter and keeps only those whose Parent matches.
					foreach(var filter in _cacheValue(behavior).Values)
					{
						if(!parent.Equals(filter.Parent)) continue;
						yield return filter.Instance<Filter>(access);
					}
				}
				break;
			}
		}
		
		/// <summary>
		/// Expects the column order of _sqlObject and _sqlListByParent. NULL FilterValue and NULL
		/// Settings become null.
		/// </summary>
		private static Filter _read(SqlDataReader reader, CacheAccess access)
		{
			// Read basic data
			Filter data = new Filter(reader.GetGuid(0))
			{
				Parent = reader.GetGuid(1),
				Type = reader.GetString(2),
				Value = reader.IsDBNull(3) ? null : reader.GetString(3),
				Operator = reader.GetByte(4),
				Settings = reader.IsDBNull(5) ? null : reader.GetString(5),
				ObjectVersion = reader.GetTimestamp(6)
			};

			// Create root instance
			return data.InstanceSelf<Filter>(access);
		}

		public static void Modify(Filter data)
		{
			// Check update is real, and update
			var props = data.Changed();
			// Runs only when Changed reports at least one property. With none, no query is issued
			// and Commit is skipped. If the update affects zero rows, the method returns without
			// Commit.
			for(; props.Count > 0; )
			{
				QueryBuilder builder = new QueryBuilder(_sqlModify, new SqlParameter("@ID", data.ID));
				// Only properties reported as changed are added to the update.
				if(props.Contains("Value")) builder.AddValue("Value", (Object)data.Value ?? DBNull.Value);
				if(props.Contains("Operator")) builder.AddValue("Operator", data.Operator);
				if(props.Contains("Settings")) builder.AddValue("Settings", (Object)data.Settings ?? DBNull.Value);

				// Get options
				CacheScope.Process(out QueryOptions options);

				// Do update
				if(Database.Execute(builder.ToString(), options, builder.Parameters)==0) return;

				// Commit object
				data.Commit();

				// Exit loop
				break;
			}
		}
		
		/// <summary>
		/// Returns true when at least one row was deleted, and false when the ID is absent.
		/// </summary>
		public static Boolean Remove(Guid id)
		{
			// Get options
			CacheScope.Process(out QueryOptions options);

			// Do delete
			return Database.Execute(_sqlDelete, options, new SqlParameter("@id", id))>0;
		}
	}
}
