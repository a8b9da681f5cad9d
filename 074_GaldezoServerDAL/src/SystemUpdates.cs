/*
 * Reads and writes rows of the [galdezo].[updates] table as SystemUpdate objects. Get and List run
 * fixed SELECT texts whose column order ReadSystemUpdate decodes by position, and it passes each
 * object through InstanceSelf with the caller's cache access. Modify sends the fields that Changed
 * reports through a QueryBuilder and calls Commit only when a row was affected. Synchronize sends
 * a whole set of items to a stored procedure as a table-valued parameter built by ForTable. Each
 * public method first takes its QueryOptions from CacheScope.Process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public static class SystemUpdates
                {
                /// <summary>
                /// Column order here is the contract with ReadSystemUpdate, which reads ordinals 0
                /// to 19, so inserting or reordering a column shifts every later read.
                /// </summary>
                private static readonly string _selectOne = @"
            SELECT
                [up].[ID]
                ,[up].[ParentID]
                ,[up].[Name]
                ,[up].[Type]
                ,[up].[ContentID]
                ,[up].[Enabled]
                ,[up].[Archived]

                ,[up].[Supersed]
                ,[up].[Version]
                ,[up].[Released]
                ,[up].[Updated]

                ,[up].[Branch]
                ,[up].[Minimum]
                ,[up].[Size]
                ,[up].[Hash]

                ,[up].[Url]
                ,[up].[Data]
                ,[up].[Description]
                ,[up].[InfoUrl]

                ,[up].[Timestamp]
            FROM
                [galdezo].[updates] AS [up]
            WHERE
                [up].[ID] = @ID;";

                private static readonly string _selectForParent = @"
            SELECT
                [up].[ID]
                ,[up].[ParentID]
                ,[up].[Name]
                ,[up].[Type]
                ,[up].[ContentID]
                ,[up].[Enabled]
                ,[up].[Archived]

                ,[up].[Supersed]
                ,[up].[Version]
                ,[up].[Released]
                ,[up].[Updated]

                ,[up].[Branch]
                ,[up].[Minimum]
                ,[up].[Size]
                ,[up].[Hash]

                ,[up].[Url]
                ,[up].[Data]
                ,[up].[Description]
                ,[up].[InfoUrl]

                ,[up].[Timestamp]
            FROM
                [galdezo].[updates] AS [up]
            INNER JOIN
                [galdezo].[iter_guidlist](@Values) AS [val] ON [val].[Value] = [up].[ParentID]
            ORDER BY
                [up].[Updated], [up].[Released];";
		
		
		/// <summary>
		/// The WHERE clause matches both ID and Timestamp, so a row changed since it was read is
		/// left alone and the statement reports zero affected rows.
		/// </summary>
		private static readonly string _updateOne = @"UPDATE [galdezo].[updates] SET" +
			" [galdezo].[updates].[Data] = @Data" +
			",[galdezo].[updates].[Enabled] = @Enabled" +
			" WHERE [galdezo].[updates].[ID] = @ID AND [Timestamp] = @Timestamp;";
		
		/// <summary>
		/// Passes the parent ID and the whole item set as one table-valued argument. Which rows are
		/// inserted, updated or removed is decided inside the procedure.
		/// </summary>
		private static readonly string _upsertForParent = @"exec galdezo.updates_upsert @ParentID, @Data;";

                /// <summary>
                /// Builds a table-valued parameter of type [galdezo].[updates_item]. SQL Server
                /// binds DataTable columns to the type by position, not by name, so both the
                /// DataColumn order and the object array order in the loop must follow the type's
                /// definition. ParentID, ContentID, Enabled and Archived are not part of this
                /// table.
                /// </summary>
                private static SqlParameter ForTable(IEnumerable<SystemUpdate> items, string parameter = "@Data")
                {
					var result = new DataTable();
					
					result.Columns.AddRange( new DataColumn[] {
						 new DataColumn("ID", typeof(Guid))
						,new DataColumn("Name", typeof(string))
						,new DataColumn("Type", typeof(byte))

						,new DataColumn("Superseded", typeof(bool))
                        ,new DataColumn("Version", typeof(string))
						,new DataColumn("ReleasedAt", typeof(DateTime))
						,new DataColumn("ModifiedAt", typeof(DateTime))

						,new DataColumn("Branch", typeof(string))
						,new DataColumn("Minimum", typeof(string))
						,new DataColumn("Size", typeof(long))
						,new DataColumn("Hash", typeof(byte[]))

						,new DataColumn("Url", typeof(string))
						,new DataColumn("Data", typeof(string))
                        ,new DataColumn("Description", typeof(string))
						,new DataColumn("InfoUrl", typeof(string))
					});

					foreach(var item in items)
					{
						// Nullable members become DBNull so the procedure receives SQL NULL. An
						// empty items sequence still yields an empty table, and that table is
						// sent.
						result.Rows.Add(new object[] {
							item.ID,
							item.Name,
							item.Type,
							item.Superseded,
							item.Version,
							item.ReleasedAt,
							item.ModifiedAt ?? (object)DBNull.Value,
							item.Branch ?? (object)DBNull.Value,
							item.Minimum ?? (object)DBNull.Value,
							item.Size,
							item.Hash ?? (object)DBNull.Value,
							item.Url ?? (object)DBNull.Value,
							item.Data ?? (object)DBNull.Value,
							item.Description ?? (object)DBNull.Value,
							item.InfoUrl ?? (object)DBNull.Value
						});
					}

					// Structured with a TypeName is what makes SqlClient send the DataTable as a
					// table-valued parameter rather than a scalar.
					return new SqlParameter {
						ParameterName = parameter,
						SqlDbType = SqlDbType.Structured,
						TypeName = "[galdezo].[updates_item]",
						Value = result
					};
                }

                /// <summary>
                /// Returns null when no row has the ID. The parent argument overwrites the ParentID
                /// read from the row, and InstanceSelf then runs on the result.
                /// </summary>
                public static SystemUpdate Get(Guid parent, Guid id, CacheBehavior behavior, CacheAccess access)
                {
                    QueryOptions options;

                    CacheScope.Process(out options);

                    // ORing with QueryOptions.None leaves options unchanged. The reader is read
                    // once, so at most the first row is used.
                    using (var reader = Database.Query(_selectOne, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("@ID", id)))
                    {
                        if (reader.Read() == false) return null;
						var item = ReadSystemUpdate(reader, access);
						item.Parent = parent;
						return item.InstanceSelf<SystemUpdate>(access);
                    }
                }

                /// <summary>
                /// As an iterator method, nothing runs until the caller enumerates.
                /// CacheScope.Process and the query both happen on the first MoveNext, so any
                /// ambient cache scope must be active at that point. The reader stays open until
                /// enumeration finishes or the enumerator is disposed, and each new enumeration
                /// runs the query again.
                /// </summary>
                public static IEnumerable<SystemUpdate> List(Guid parent, ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
                {
                    QueryOptions options;

                    CacheScope.Process(out options);

                    using (var reader = Database.Query(_selectForParent, QueryHint.Default, options | QueryOptions.None, new SqlParameter("@ParentID", parent), TableTypeParameters.List("@Values", parents)))
                    {
                        while (reader.Read())
                            yield return ReadSystemUpdate(reader, access);
                    }
                }

                public static void Modify(SystemUpdate data)
                {
                    // Only fields named in the change set are bound; Enabled and Content are the
                    // two checked.
                    var fields = data.Changed();

                    QueryBuilder qb;
                    QueryOptions options;

                    qb = new QueryBuilder(_updateOne, new SqlParameter("@ID", data.ID));

                    if (fields.Contains("Enabled"))
                        qb.AddValue("Enabled", data.Enabled);

                    if (fields.Contains("Content"))
                        qb.AddValue("Content", data.Content);

                    CacheScope.Process(out options);

                    // Zero affected rows returns without Commit, leaving the object's tracked
                    // changes as they were. The caller gets no return value or exception to tell
                    // this apart from success.
                    if (Database.Execute(qb.ToString(), options, qb.Parameters) == 0)
                        return;
						
					data.Commit();
                }

                /// <summary>
                /// Sends every item in one round trip. ForTable enumerates items once and fills the
                /// DataTable before the statement executes.
                /// </summary>
                public static void Synchronize(Guid parent, IEnumerable<SystemUpdate> items)
                {
                    QueryOptions options;

                    CacheScope.Process(out options);

                    Database.Execute(_upsertForParent, options,
                        new SqlParameter("@ParentID", parent),
                        ForTable(items, "@Data"));
                }

                /// <summary>
                /// Decodes the current row by ordinal. Columns read without an IsDBNull check (ID,
                /// ParentID, Name, Type, the flags, Version, Released, Size, Timestamp) throw
                /// SqlNullValueException on NULL, while the others map NULL to null. The Timestamp
                /// column becomes ObjectVersion.
                /// </summary>
                private static SystemUpdate ReadSystemUpdate(SqlDataReader reader, CacheAccess access)
                {
                    var data = new SystemUpdate(reader.GetGuid(0))
                    {
                        Parent = reader.GetGuid(1),
                        Name = reader.GetString(2),
                        Type = reader.GetByte(3),
                        Content = reader.IsDBNull(4) ? null : (Guid?) reader.GetGuid(4),
                        Enabled = reader.GetBoolean(5),
                        Archived = reader.GetBoolean(6),

						Superseded = reader.GetBoolean(7),
                        Version = reader.GetString(8),
                        ReleasedAt = reader.GetDateTimeUtc(9),
                        ModifiedAt = reader.IsDBNull(10) ? null : (DateTime?) reader.GetDateTimeUtc(10),

                        Branch = reader.IsDBNull(11) ? null : reader.GetString(11),
                        Minimum = reader.IsDBNull(12) ? null : reader.GetString(12),
						Size = reader.GetInt64(13),
						Hash = reader.IsDBNull(14) ? null : reader.GetBytes(14),
						
                        Url = reader.IsDBNull(15) ? null : reader.GetString(15),
                        Data = reader.IsDBNull(16) ? null : reader.GetString(16),
                        Description = reader.IsDBNull(17) ? null : reader.GetString(17),
						InfoUrl = reader.IsDBNull(18) ? null : reader.GetString(18),

                        ObjectVersion = reader.GetTimestamp(19),
                    };

                    // The instance returned by InstanceSelf for the caller's cache access is what
                    // callers receive, not necessarily the object built above.
                    return data.InstanceSelf<SystemUpdate>(access);
                }
                }
}
