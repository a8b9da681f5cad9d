/*
 * Reads and writes rows of the dbo.Messages table as Message objects. Get and List run the shared
 * SELECT with a filter and build each row through Assemble, which hands the new object to
 * InstanceSelf with the caller's cache access. Add, Set and Modify send the object's fields, copy
 * the server-produced columns back onto that same object and then call Commit; Remove deletes by
 * ID. Every public method first calls CacheScope.Process and passes the resulting cache flags to
 * Database.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Creation of all SQL expressions and queries, in relation with <see cref="Message" />.
    /// </summary>
    public static class Messages
    {
        #region Internal machinery

        /// <summary>
        /// Assemble reads these columns by position 0 to 9, so reordering or inserting a column
        /// here shifts every field it fills.
        /// </summary>
        static readonly string fragmentSelect = @"SELECT
		[ID], [Parent], [Type], [CreatedAt], [CreatedBy], [ModifiedAt], [ModifiedBy], [Subject], [Content], [ObjectVersion]
	FROM [dbo].[Messages]";

        /// <summary>
        /// CreatedAt is not inserted, so its value comes from the table; the trailing SELECT
        /// returns it as the single column Add reads at position 0.
        /// </summary>
        static readonly string fragmentInsert = @"INSERT INTO [dbo].[Messages]
	([ID], [Parent], [Type], [CreatedBy], [Subject], [Content])
VALUES
	(@ID, @Parent, @Type, @CreatedBy, @Subject, @Content)
SELECT [CreatedAt] FROM [dbo].[Messages] WHERE [ID] = @ID";

        /// <summary>
        /// Set reads the OUTPUT row by position: ID at 0, CreatedAt at 1, ModifiedAt at 2.
        /// </summary>
        static readonly string fragmentUpdate = @"UPDATE [dbo].[Messages] SET
	[ID] = @ID, [Parent] = @Parent, [Type] = @Type, [CreatedBy] = @CreatedBy, [Subject] = @Subject, [Content] = @Content
OUTPUT INSERTED.[ID], INSERTED.[CreatedAt], INSERTED.[ModifiedAt]
WHERE [ID] = @ID";

        /// <summary>
        /// ModifiedAt is always stamped with the server's UTC time on a patch; {0} is a format slot
        /// that Modify passes on to QueryBuilder.
        /// </summary>
        static readonly string fragmentPatch = @"UPDATE [dbo].[Messages] SET
	[ModifiedAt] = GETUTCDATE(), {0}";

        /// <summary>
        /// Modify reads ModifiedAt at position 0 and ModifiedBy at position 1 from this OUTPUT row.
        /// </summary>
        static readonly string fragmentPatched = @"OUTPUT INSERTED.[ModifiedAt], INSERTED.[ModifiedBy]";

        static readonly string fragmentDelete = @"DELETE FROM [dbo].[Messages]";

        #endregion




        #region Assemble

        /// <summary>
        /// ID, Parent, Type, CreatedAt and ObjectVersion are read without a null check, so those
        /// columns must hold values. Columns 4 to 8 become null when the database holds NULL.
        /// </summary>
        static Message Assemble(SqlDataReader reader, CacheAccess cache)
        {
            Message result = new Message(reader.GetGuid(0))
            {
                Parent = reader.GetGuid(1),
                Type = reader.GetByte(2),
                CreatedAt = reader.GetDateTimeUtc(3),
                CreatedBy = !reader.IsDBNull(4) ? reader.GetString(4) : null,
                ModifiedAt = !reader.IsDBNull(5) ? (DateTime?)reader.GetDateTimeUtc(5) : null,
                ModifiedBy = !reader.IsDBNull(6) ? reader.GetString(6) : null,
                Subject = !reader.IsDBNull(7) ? reader.GetString(7) : null,
                Content = !reader.IsDBNull(8) ? reader.GetString(8) : null,
                ObjectVersion = reader.GetTimestamp(9),
            };

            return result.InstanceSelf<Message>(cache);
        }

        #endregion




        #region Single

        /// <summary>
        /// Query for a specific <see cref="Message" />.
        /// </summary>
        /// <exception cref="DataAccessLayerException">
        /// An exception occurred which is described by its innerexception.
        /// </exception>
        public static Message Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // Process can change behavior and access through ref, and the adjusted values are the
            // ones used below.
            CacheScope.Process(ref behavior, ref access, out var cache);


            // QueryOptions.ReadOnly is added only when behavior ranks below Stale. ORDER BY 1
            // sorts on the first selected column, ID.
            var reader = Database.Query(fragmentSelect + @"
WHERE
	[ID] = @ID
ORDER BY
	1

", QueryHint.Default, cache | QueryOptions.None | (behavior >= CacheBehavior.Stale ? QueryOptions.None : QueryOptions.ReadOnly),
                new SqlParameter("@ID", id));

            // The reader is disposed on both paths. Only the first row is read, and a missing ID
            // yields null rather than an exception.
            using (reader)
                if (reader.Read())
                    return Assemble(reader, access);
                else
                    return null;
        }

        #endregion




        #region Collection

        /// <summary>
        /// Query for a collection of <see cref="Message" />.
        /// </summary>
        /// <exception cref="DataAccessLayerException">
        /// An exception occurred which is described by its innerexception.
        /// </exception>
        public static IEnumerable<Message> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access, out var cache);


            // Rows come back oldest first by CreatedAt.
            var reader = Database.Query(fragmentSelect + @"
WHERE
	[Parent] = @Parent
ORDER BY
	[CreatedAt]

", QueryHint.Default, cache | QueryOptions.None | (behavior >= CacheBehavior.Stale ? QueryOptions.None : QueryOptions.ReadOnly),
                new SqlParameter("@Parent", parent));

            // Because this is an iterator, nothing runs until the first MoveNext,
            // CacheScope.Process included. The reader stays open until enumeration finishes or the
            // enumerator is disposed.
            using (reader)
                while (reader.Read())
                    yield return Assemble(reader, access);
        }

        #endregion




        #region Insert

        /// <summary>
        /// Insert a new <see cref="Message" />.
        /// </summary>
        /// <exception cref="DataAccessLayerException">
        /// An exception occurred which is described by its innerexception.
        /// </exception>
        public static void Add(Message data)
        {
            CacheScope.Process(out var cache);


            // Only SqlException is converted through Database.RaiseException; a
            // DalUnexpectedException thrown inside passes through unchanged.
            try
            {
                // Null strings are sent as DBNull.Value because an ADO.NET parameter whose Value
                // is null is not sent as SQL NULL.
                using (var reader = Database.Query(fragmentInsert, QueryHint.Default, cache,
                        new SqlParameter("@ID", data.ID),
                        new SqlParameter("@Parent", data.Parent),
                        new SqlParameter("@Type", data.Type),
                        new SqlParameter("@CreatedBy", (object)data.CreatedBy ?? DBNull.Value),
                        new SqlParameter("@Subject", (object)data.Subject ?? DBNull.Value),
                        new SqlParameter("@Content", (object)data.Content ?? DBNull.Value)))
                {
                    // An empty result means the trailing SELECT found no row for the new ID.
                    if (!reader.Read())
                        throw new DalUnexpectedException();

                    data.CreatedAt = reader.GetDateTimeUtc(0);
                }
            }
            catch (SqlException e)
            {
                throw Database.RaiseException(e);
            }

            // ObjectVersion is set to 0 locally rather than read back from the row.
            data.ObjectVersion = 0;
            data.Commit();
        }

        #endregion




        #region Update

        /// <summary>
        /// Update an existing <see cref="Message" />.
        /// </summary>
        /// <exception cref="DataAccessLayerException">
        /// An exception occurred which is described by its innerexception.
        /// </exception>
        public static void Set(Message data)
        {
            CacheScope.Process(out var cache);


            using (var reader = Database.Query(fragmentUpdate, QueryHint.Default, cache,
                        new SqlParameter("@ID", data.ID),
                        new SqlParameter("@Parent", data.Parent),
                        new SqlParameter("@Type", data.Type),
                        new SqlParameter("@CreatedBy", (object)data.CreatedBy ?? DBNull.Value),
                        new SqlParameter("@Subject", (object)data.Subject ?? DBNull.Value),
                        new SqlParameter("@Content", (object)data.Content ?? DBNull.Value)))
            {
                if (!reader.Read())
                    throw new DalUnexpectedException();

                // ID comes from the OUTPUT row; it is the same value matched by WHERE [ID] = @ID.
                data.ID = reader.GetGuid(0);
                data.CreatedAt = reader.GetDateTimeUtc(1);
                data.ModifiedAt = !reader.IsDBNull(2) ? (DateTime?)reader.GetDateTimeUtc(2) : null;
            }

            data.ObjectVersion = 0;
            data.Commit();
        }

        #endregion




        #region Patch

        /// <summary>
        /// Patch an existing <see cref="Message" />.
        /// </summary>
        /// <exception cref="DataAccessLayerException">
        /// An exception occurred which is described by its innerexception.
        /// </exception>
        public static void Modify(Message data)
        {
            // When no field is reported as changed, the method returns early: no query runs and
            // Commit is not called.
            var mods = data.Changed();
            if (mods.Count == 0)
                return;

            var builder = new QueryBuilder(fragmentPatch + @"
" + fragmentPatched + @"
WHERE
	[ID] = @ID

", new SqlParameter("@ID", data.ID));

            // ModifiedBy is written on every patch, whether or not it appears in the changed set.
            builder.AddValue("@ModifiedBy", (object)data.ModifiedBy ?? DBNull.Value);
            // Only the changed columns are added. For example, if only Content changed, Subject
            // keeps its stored value.
            if (mods.Contains("Subject"))
                builder.AddValue("Subject", (object)data.Subject ?? DBNull.Value);
            if (mods.Contains("Content"))
                builder.AddValue("Content", (object)data.Content ?? DBNull.Value);

            CacheScope.Process(out var cache);

            // The parameter list holds @ID from the constructor plus every value added above.
            using (var reader = Database.Query(builder.ToString(), QueryHint.Default, cache, builder.Parameters))
            {
                if (!reader.Read())
                    throw new DalUnexpectedException();

                data.ModifiedAt = reader.GetDateTimeUtc(0);
                data.ModifiedBy = !reader.IsDBNull(1) ? reader.GetString(1) : null;
            }

            // Unlike Add and Set, ObjectVersion is left unchanged before Commit.
            data.Commit();
        }

        #endregion




        #region Delete

        /// <summary>
        /// Delete an existing <see cref="Message" />.
        /// </summary>
        /// <exception cref="DataAccessLayerException">
        /// An exception occurred which is described by its innerexception.
        /// </exception>
        public static bool Remove(Guid id)
        {
            CacheScope.Process(out var cache);


            // Returns true when at least one row was deleted, and false when no row had that ID.
            return Database.Execute(fragmentDelete + @"
WHERE
	[ID] = @ID
", cache, new SqlParameter("@ID", id)) > 0;
        }

        #endregion
    }
}
