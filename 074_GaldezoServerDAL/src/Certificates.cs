/*
 * Stores certificate rows in the SQL Server table [certificates] and reads them back either
 * straight from the database or from an in-memory dictionary keyed by ID. The dictionary is
 * produced by OnSynchronize, which applies SQL Server change-tracking rows newer than the change
 * version kept in _synchronizerChangeID. Get and List use that dictionary unless the resolved
 * behavior is Bypass, while thumbprint and subject lookups always query the table. Add and Modify
 * call Commit on the object only after their SQL has run. Every public method first passes through
 * CacheScope.Process, which supplies the query options and may adjust the requested behavior and
 * access.
 */
#pragma warning disable

namespace Galdezo.Server.DAL
{
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Data;
	using global::System.Data.SqlClient;
	using global::System.Linq;
	using Galdezo.Cache;
	using Galdezo.DAL;

	public static class Certificates
	{
		static long _synchronizerChangeID;
		/// <summary>
		/// Produces the cached dictionary through OnSynchronize; GetCache reads it via Value.
		/// </summary>
		static readonly CacheSynchronizer<Dictionary<Guid, Certificate>> _synchronizer;
		readonly static string _queryInsert;
		readonly static string _queryQuerySingle;
		readonly static string _queryQueryByThumbprint;
		readonly static string _queryQueryBySubject;
		readonly static string _queryQueryList;
		readonly static string _querySynchronize;
		readonly static string _queryUpdate;
		readonly static string _queryRemove;

		#region Methods
		static Certificates()
		{
			_synchronizer = new CacheSynchronizer<Dictionary<Guid, Certificate>>(OnSynchronize);
			
			#region Query: _queryInsert
			_queryInsert =
@"INSERT INTO [certificates]
(
	[ID]
	,[Parent]
	,[HasPrivateKey]
	,[Issuer]
	,[IssuerName]
	,[NotAfter]
	,[NotBefore]
	,[KeySize]
	,[SerialNumber]
	,[Subject]
	,[SubjectName]
	,[Thumbprint]
	,[RawData]
	,[Description]
	,[Version]
)
OUTPUT
	INSERTED.[Version]
VALUES
(
	@ID
	,@Parent
	,@HasPrivateKey
	,@Issuer
	,@IssuerName
	,@NotAfter
	,@NotBefore
	,@KeySize
	,@SerialNumber
	,@Subject
	,@SubjectName
	,@Thumbprint
	,@RawData
	,@Description
	,DEFAULT
)";
			#endregion
			#region Query: _queryQuerySingle
			_queryQuerySingle =
@"SELECT
	[ID]
	,[Parent]
	,[HasPrivateKey]
	,[Issuer]
	,[IssuerName]
	,[NotAfter]
	,[NotBefore]
	,[KeySize]
	,[SerialNumber]
	,[Subject]
	,[SubjectName]
	,[Thumbprint]
	,[RawData]
	,[Description]
	,[Version]
FROM
	[certificates]
WHERE
	[certificates].[ID] = @ID";
			#endregion
			#region Query: _queryQueryByThumbprint
			_queryQueryByThumbprint =
@"SELECT
	[ID]
	,[Parent]
	,[HasPrivateKey]
	,[Issuer]
	,[IssuerName]
	,[NotAfter]
	,[NotBefore]
	,[KeySize]
	,[SerialNumber]
	,[Subject]
	,[SubjectName]
	,[Thumbprint]
	,[RawData]
	,[Description]
	,[Version]
FROM
	[certificates]
WHERE
	[certificates].[Thumbprint] = @Thumbprint";
			#endregion
			#region Query: _queryQueryBySubject
			_queryQueryBySubject =
@"SELECT
	[ID]
	,[Parent]
	,[HasPrivateKey]
	,[Issuer]
	,[IssuerName]
	,[NotAfter]
	,[NotBefore]
	,[KeySize]
	,[SerialNumber]
	,[Subject]
	,[SubjectName]
	,[Thumbprint]
	,[RawData]
	,[Description]
	,[Version]
FROM
	[certificates]
WHERE
	[certificates].[Subject] = @Subject";
			#endregion
			#region Query: _queryQueryList
			_queryQueryList =
@"SELECT
	[ID]
	,[Parent]
	,[HasPrivateKey]
	,[Issuer]
	,[IssuerName]
	,[NotAfter]
	,[NotBefore]
	,[KeySize]
	,[SerialNumber]
	,[Subject]
	,[SubjectName]
	,[Thumbprint]
	,[RawData]
	,[Description]
	,[Version]
FROM
	[certificates]
WHERE
	[certificates].[Parent] = @Parent";
			#endregion
			#region Query: _querySynchronize
			// Returns two result sets: first the table's current change version and
			// include_all_rows flag, then one row per change since @change_id, left-joined so a
			// deleted ID still yields a row carrying only its ID and operation.
			_querySynchronize =
@"SELECT
	[current_change_version]
	,[include_all_rows]
FROM
	[sys].[change_tracking_tables] WITH(NOLOCK)
WHERE
	[name] = N'certificates'
SELECT
	[certificates].[ID]
	,CT.[SYS_CHANGE_OPERATION]
	,[certificates].[Parent]
	,[certificates].[HasPrivateKey]
	,[certificates].[Issuer]
	,[certificates].[IssuerName]
	,[certificates].[NotAfter]
	,[certificates].[NotBefore]
	,[certificates].[KeySize]
	,[certificates].[SerialNumber]
	,[certificates].[Subject]
	,[certificates].[SubjectName]
	,[certificates].[Thumbprint]
	,[certificates].[RawData]
	,[certificates].[Description]
	,[certificates].[Version]
FROM
	CHANGETABLE(CHANGES [certificates], @change_id) CT
LEFT JOIN
	[certificates]
ON
	CT.[ID] = [certificates].[ID]";
			#endregion
			#region Query: _queryUpdate
			// {0} receives the SET assignments built in Modify; the ID self-assignment gives the
			// leading comma before {0} something to follow, and OUTPUT returns the row's new
			// Version.
			_queryUpdate =
@"UPDATE
	[certificates]
SET
	[certificates].[ID] = [certificates].[ID]
,{0}
OUTPUT
	INSERTED.[Version]
WHERE
	[certificates].[ID] = @ID";
			#endregion
			#region Query: _queryRemove
			_queryRemove =
@"DELETE FROM
	[certificates]
WHERE
	[certificates].[ID] = @ID";
			#endregion
		}
		#region Cache
		static Dictionary<Guid, Certificate> GetCache(CacheBehavior behavior)
		{
			// With an ambient CacheScope the dictionary is fetched under the key "Certificates",
			// using the synchronizer as the factory; with no scope, or a null result, the
			// synchronizer is read directly.
			return CacheScope.Current?.Get<Dictionary<Guid, Certificate>>("Certificates", ref behavior, () => _synchronizer.Value(ref behavior))
				?? _synchronizer.Value(behavior);
		}
		#endregion

		#region Insert
		public static void Add(Certificate data)
		{
			// The body runs once and leaves through the break; no path loops back.
			while (true)
			{
				#region OnSubmit
				#region Query
				String query = _queryInsert;
				#endregion

				QueryOptions options;
				CacheScope.Process(out options);
				#region Parameters
				#region SqlParameter[]
				// Description is the only optional value; a null is replaced by DBNull.Value
				// because ADO.NET treats a parameter whose Value is null as not supplied.
				var parameters = new SqlParameter[]
				{
					new SqlParameter("ID", data.ID)
					,new SqlParameter("Parent", data.Parent)
					,new SqlParameter("HasPrivateKey", data.HasPrivateKey)
					,new SqlParameter("Issuer", data.Issuer)
					,new SqlParameter("IssuerName", data.IssuerName)
					,new SqlParameter("NotAfter", data.NotAfter)
					,new SqlParameter("NotBefore", data.NotBefore)
					,new SqlParameter("KeySize", data.KeySize)
					,new SqlParameter("SerialNumber", data.SerialNumber)
					,new SqlParameter("Subject", data.Subject)
					,new SqlParameter("SubjectName", data.SubjectName)
					,new SqlParameter("Thumbprint", data.Thumbprint)
					,new SqlParameter("RawData", data.RawData)
					,new SqlParameter("Description", (object)data.Description ?? DBNull.Value)
				};
                #endregion
				#endregion
                #region Execute
				Database.Execute(query, options, parameters);
				
                // The Version returned by the OUTPUT clause is not read here; the object's version
                // is set to 0 before Commit.
                data.ObjectVersion = 0;
				#endregion
				break;
				#endregion
			}
			#region OnSubmitted
			// Reached only when Execute did not throw, so a failed insert leaves the object
			// uncommitted.
			data.Commit();
			#endregion
		}
		#endregion

		#region Select
		public static Certificate Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			while (true)
			{
				#region Parameters
				QueryOptions options;
				CacheScope.Process(ref behavior, ref access, out options);
				#region SqlParameter[]
				var parameters = new SqlParameter[]
				{
					new SqlParameter("ID", id)
				};
                #endregion
				#endregion

				// Bypass reads the first matching row from the table; otherwise the cached
				// dictionary is used. Either path returns null when the ID is absent.
				if (behavior == CacheBehavior.Bypass)
				{
					#region Query: _queryQuerySingle
					using (var reader = Database.Query(_queryQuerySingle, QueryHint.SingleRow, options | QueryOptions.None, parameters))
					if (reader.Read())
					return LoadSelf(reader, access);
					#endregion
				}
				else if (GetCache(behavior).TryGetValue(id, out var data))
				return data.Instance<Certificate>(access);

				return null;
			}
		}
		/// <summary>
		/// An iterator, so CacheScope.Process and the query run only when enumeration starts;
		/// whatever cache behavior is requested, rows always come from the database.
		/// </summary>
		public static IEnumerable<Certificate> GetByThumbprint(String thumbprint, CacheBehavior behavior, CacheAccess access)
		{
			while (true)
			{
				#region Query: _queryQueryByThumbprint
				#region Parameters
				QueryOptions options;
				CacheScope.Process(ref behavior, ref access, out options);
				#region SqlParameter[]
				var parameters = new SqlParameter[]
				{
					new SqlParameter("Thumbprint", (Object)thumbprint)
				};
                #endregion
				#endregion

				// The reader is disposed when enumeration completes or the enumerator is disposed
				// early.
				using (var reader = Database.Query(_queryQueryByThumbprint, QueryHint.Default, options | QueryOptions.None, parameters))
				while (reader.Read())
				yield return LoadSelf(reader, access);
				#endregion

				yield break;
			}
		}
		public static IEnumerable<Certificate> GetBySubject(String subject, CacheBehavior behavior, CacheAccess access)
		{
			while (true)
			{
				#region Query: _queryQueryBySubject
				#region Parameters
				QueryOptions options;
				CacheScope.Process(ref behavior, ref access, out options);
				#region SqlParameter[]
				var parameters = new SqlParameter[]
				{
					new SqlParameter("Subject", (Object)subject)
				};
                #endregion
				#endregion

				using (var reader = Database.Query(_queryQueryBySubject, QueryHint.Default, options | QueryOptions.None, parameters))
				while (reader.Read())
				yield return LoadSelf(reader, access);
				#endregion

				yield break;
			}
		}
		/// <summary>
		/// Also lazy; the cached path scans every dictionary value and compares Parent, so its cost
		/// grows with the whole cache, not with the number of matches.
		/// </summary>
		public static IEnumerable<Certificate> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			while (true)
			{
				#region Parameters
				QueryOptions options;
				CacheScope.Process(ref behavior, ref access, out options);
				#endregion

				if (behavior == CacheBehavior.Bypass)
				{
					#region Query: _queryQueryList
					#region SqlParameter[]
					var parameters = new SqlParameter[]
					{
						new SqlParameter("Parent", parent)
					};
                    #endregion

					using (var reader = Database.Query(_queryQueryList, QueryHint.Default, options | QueryOptions.None, parameters))
					while (reader.Read())
					yield return LoadSelf(reader, access);
					#endregion
				}
				else
				foreach (var q in GetCache(behavior).Values)
				if (parent.Equals(q.Parent))
				yield return q.Instance<Certificate>(access);

				yield break;
			}
		}
		/// <summary>
		/// Ordinals 0 to 14 follow the column order of the single-row, thumbprint, subject and list
		/// SELECTs; Version at 14 becomes ObjectVersion.
		/// </summary>
		static Certificate LoadSelf(SqlDataReader reader, CacheAccess access)
		{
			#region Load
			var data = new Certificate(reader.GetGuid(0))
			{
				Parent = reader.GetGuid(1)
				,HasPrivateKey = reader.GetBoolean(2)
				,Issuer = reader.GetString(3)
				,IssuerName = reader.GetString(4)
				,NotAfter = reader.GetDateTimeUtc(5)
				,NotBefore = reader.GetDateTimeUtc(6)
				,KeySize = reader.GetInt32(7)
				,SerialNumber = reader.GetString(8)
				,Subject = reader.GetString(9)
				,SubjectName = reader.GetString(10)
				,Thumbprint = reader.GetString(11)
				,RawData = reader.GetBytes(12)
				,Description = (!reader.IsDBNull(13)) ? reader.GetString(13) : null
			};
			data.ObjectVersion = reader.GetTimestamp(14);
			#endregion
			return data.InstanceSelf<Certificate>(access);
		}
		static Dictionary<Guid, Certificate> OnSynchronize(Object state, Dictionary<Guid, Certificate> data)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			#region Query: _querySynchronize
			// ReadOnly is added to the scope's options; @change_id is 0 whenever no previous
			// dictionary was passed in.
			var reader = Database.Query(_querySynchronize, QueryHint.Default, (options | QueryOptions.None | QueryOptions.ReadOnly) & ~QueryOptions.None, new SqlParameter("change_id", (data != null ? _synchronizerChangeID : 0L)));
			try
			{
				#region Change Tracking
				if (!reader.Read())
				throw new DalUnexpectedException("Change Tracking results is not available");
				_synchronizerChangeID = reader.GetInt64(0);
				// When the table reports include_all_rows and a previous dictionary exists, the
				// change rows are applied to a copy of it; otherwise a new dictionary holds only
				// the rows in this result.
				var full = reader.GetBoolean(1) && data != null;
				#endregion
				#region Data
				if (!reader.NextResult())
				{
					// Clears the stored version before throwing, so the value read just above is
					// not kept.
					_synchronizerChangeID = 0;
					throw new DalUnexpectedException("Change Tracking change rows is not available");
				}
				var count = 0;
				while (reader.Read())
				{
					// The dictionary is created on the first change row, so the one passed in is
					// never modified, even when no rows arrive.
					if (count++ == 0)
					data = full ? new Dictionary<Guid, Certificate>(data) : new Dictionary<Guid, Certificate>(data?.Count ?? 0);
					var id = reader.GetGuid(0);
					// Only the first character of SYS_CHANGE_OPERATION is tested; these columns
					// sit one ordinal later than in LoadSelf because column 1 holds the operation.
					switch (reader.GetString(1)[0])
					{
						case 'I': // Change Operation: Insert
						case 'U': // Change Operation: Update
							// Insert and update both replace the whole entry, so an update row
							// needs no previous entry for that ID.
							var item = new Certificate(id)
							{
								Parent = reader.GetGuid(2)
								,HasPrivateKey = reader.GetBoolean(3)
								,Issuer = reader.GetString(4)
								,IssuerName = reader.GetString(5)
								,NotAfter = reader.GetDateTimeUtc(6)
								,NotBefore = reader.GetDateTimeUtc(7)
								,KeySize = reader.GetInt32(8)
								,SerialNumber = reader.GetString(9)
								,Subject = reader.GetString(10)
								,SubjectName = reader.GetString(11)
								,Thumbprint = reader.GetString(12)
								,RawData = reader.GetBytes(13)
								,Description = (!reader.IsDBNull(14)) ? reader.GetString(14) : null
							};
							item.ObjectVersion = reader.GetTimestamp(15);
							data[id] = item;
							continue;
						case 'D': // Change Operation: Delete
						default:
							// Deletes and any unrecognized operation remove the ID;
							// Dictionary.Remove on an absent ID just returns false.
							data.Remove(id);
							continue;
					}
				}
				// Example: a previous dictionary of 3 entries with include_all_rows set and no
				// change rows is returned as the same 3-entry instance; with the flag clear, or
				// with no previous dictionary, an empty dictionary is returned.
				if (count == 0 && !full) // No data is changed
				data = new Dictionary<Guid, Certificate>();
				#endregion
			}
			finally { reader?.Dispose(); }
			#endregion
			return data;
		}
		#endregion

		#region Update
		public static void Modify(Certificate data)
		{
			while (true)
			{
				#region OnChanging
				#region Query
				// Changed yields the names of modified properties; with none, the method returns
				// without a query or Commit.
				var changes = data.Changed();

				if (0 == changes.Count)
				return;

				var builder = new QueryBuilder(_queryUpdate, 
					new SqlParameter("ID", data.ID));

				// Parent is not among the columns checked here, so a changed Parent is never
				// written by this method.
				if (changes.Contains("HasPrivateKey"))
				builder.AddValue("HasPrivateKey", data.HasPrivateKey);

				if (changes.Contains("Issuer"))
				builder.AddValue("Issuer", data.Issuer);

				if (changes.Contains("IssuerName"))
				builder.AddValue("IssuerName", data.IssuerName);

				if (changes.Contains("NotAfter"))
				builder.AddValue("NotAfter", data.NotAfter);

				if (changes.Contains("NotBefore"))
				builder.AddValue("NotBefore", data.NotBefore);

				if (changes.Contains("KeySize"))
				builder.AddValue("KeySize", data.KeySize);

				if (changes.Contains("SerialNumber"))
				builder.AddValue("SerialNumber", data.SerialNumber);

				if (changes.Contains("Subject"))
				builder.AddValue("Subject", data.Subject);

				if (changes.Contains("SubjectName"))
				builder.AddValue("SubjectName", data.SubjectName);

				if (changes.Contains("Thumbprint"))
				builder.AddValue("Thumbprint", data.Thumbprint);

				if (changes.Contains("RawData"))
				builder.AddValue("RawData", data.RawData);

				if (changes.Contains("Description"))
				builder.AddValue("Description", (Object)data.Description ?? DBNull.Value);

				QueryOptions options;
				CacheScope.Process(out options);
				#endregion
				#endregion

				#region Execute
				// When no row matched the ID, zero rows are affected and the method returns before
				// Commit, leaving the object's changes pending.
				if (0 == Database.Execute(builder.ToString(), options, builder.Parameters))
				return;
				#endregion
				break;
			}
			#region OnChanged
			data.Commit();
			#endregion
		}
		#endregion

		#region Delete
		public static Boolean Remove(Guid id)
		{
			#region Execute
			QueryOptions options;
			CacheScope.Process(out options);
			// Returns true when at least one row was deleted and false for an unknown ID; the
			// cached dictionary changes only when a later synchronization reads the delete row.
			return Database.Execute(_queryRemove, options, 
				new SqlParameter("ID", id)
			) > 0;
			#endregion
		}
		#endregion
		#endregion
	}
}
#pragma warning restore
