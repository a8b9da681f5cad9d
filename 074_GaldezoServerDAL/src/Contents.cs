/*
 * Reads and writes rows of the Contents table for Content objects through the shared Database
 * helper, with each public method first asking CacheScope.Process for the query options. Single
 * lookups by id go through an in-memory cache whose loader re-enters Get with caching bypassed,
 * while hash resolution, listings, summaries, hash updates and cleanup query the database
 * directly. The list methods are lazy iterators, so their query runs only when enumeration starts
 * and the reader is disposed when enumeration ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Galdezo.DAL;
using Galdezo.Cache;
using System.Data.SqlClient;

namespace Galdezo.Server.DAL
{
    public static class Contents
    {
        /// <summary>
        /// Cache of Content by id whose loader is Fetch; the timing arguments work out to 2,700,000
        /// ms, 28,800 s and 900,000 ms.
        /// </summary>
        private static readonly CacheProvider<Guid, Content> idCache = new CacheProvider<Guid, Content>(null,
            Fetch, (int)TimeSpan.FromMinutes(45).TotalMilliseconds, (int)TimeSpan.FromHours(8).TotalSeconds,
            (int)TimeSpan.FromMinutes(15).TotalMilliseconds);

        #region SQL

        private const string sqlSelectById =
            "SELECT [Size],[Hash],[Modified],[Filename] FROM [dbo].[Contents] WHERE [ID]=@ID";

        /// <summary>
        /// TOP 1 means that when several rows under one parent share hash and size, only one of
        /// them is returned.
        /// </summary>
        private const string sqlResolveHash =
            "SELECT TOP 1 [ID],[Size],[Hash],[Modified],[Filename] FROM [dbo].[Contents] WHERE [Parent]=@Parent AND [Hash]=@Hash AND [Size]=@Size";

        private static readonly string sqlInsert;

        private const string sqlSelectByParent =
            "SELECT [ID],[Size],[Hash],[Modified],[Filename] FROM [dbo].[Contents] WHERE [Parent]=@ID";

        private const string sqlSelectByServer =
            "SELECT [Contents].[ID],[Size],[Hash],[Contents].[Modified],[Contents].[Filename] FROM [dbo].[Contents] INNER JOIN [dbo].[ServerMap] ON [dbo].[Contents].[ID]=[dbo].[ServerMap].[Content] WHERE [ServerMap].[Server]=@Server AND [dbo].[ServerMap].[State]=COALESCE(@State, [dbo].[ServerMap].[State])";

        /// <summary>
        /// The size of each item is the length of its Blobs.Data when present, otherwise the Length
        /// column, because COALESCE takes the first non-null value.
        /// </summary>
        private const string sqlSummary =
            "SELECT COUNT(*),SUM(COALESCE(LEN([Data]),[Length])) FROM [dbo].[Contents] LEFT JOIN [dbo].[Blobs] ON [dbo].[Contents].[ID]=[dbo].[Blobs].[ID] WHERE [Content]=@Content";

        private const string sqlUpdateHash = "UPDATE [dbo].[Contents] SET [HASH]=@Hash WHERE [ID]=@ID";

        /// <summary>
        /// Removes only rows whose Count is zero and that were last modified more than an hour
        /// before the database server's current UTC time.
        /// </summary>
        private const string sqlReap =
            "DELETE FROM [dbo].[Contents] WHERE [Count]=0 AND [Modified]<DATEADD(HOUR,-1,GETUTCDATE())";

        #endregion

        /// <summary>
        ///     Add a new <see cref="Content" /> to the database.
        /// </summary>
        /// <param name="parent">the parent is all <see cref="Content" />-items</param>
        /// <param name="data">the data to store for the <see cref="Content" /></param>
        /// <param name="server">to get the stats of the cache size up to date</param>
        /// <param name="duplicate"><c>true</c> if duplicate data was detected</param>
        public static Content Add(Guid parent, Content data, Guid server, out bool duplicate)
        {
            // Options from the current cache scope are passed on to the insert query.
            CacheScope.Process(out var options);
            try
            {
                using (var reader = Database.Query(sqlInsert, QueryHint.SingleRow, options, new SqlParameter("ID", data.ID),
                    new SqlParameter("Parent", parent), new SqlParameter("Size", data.Size),
                    new SqlParameter("Hash", data.Hash), new SqlParameter("Filename", data.Filename),
                    new SqlParameter("Server", server)))
                {
                    // The insert is expected to return one row; an empty result is treated as an
                    // unexpected DAL failure.
                    if (!reader.Read())
                        throw new DalUnexpectedException();

                    // The returned row may describe an existing item rather than the new one, so
                    // ID, Modified and Filename are taken from the database and overwrite the
                    // values the caller passed in.
                    duplicate = reader.GetBoolean(0);
                    data.ID = reader.GetGuid(1);
                    data.Modified = reader.GetDateTimeUtc(2);
                    data.Filename = reader.GetString(3);
                }
            }
            catch (SqlException ex)
            {
                // SqlException is translated into the DAL's own exception and rethrown.
                throw Database.RaiseException(ex);
            }

            // The object is reset to version zero and committed after the database has assigned
            // its final values.
            data.ObjectVersion = 0;
            data.Commit();
            return data;
        }

        private static Content Fetch(Guid id, Content cache)
        {
            // Bypass makes Get go straight to the database, so a cache miss does not call back
            // into the cache.
            return Get(id, CacheBehavior.Bypass);
        }

        public static Content Get(Guid id, CacheBehavior behavior)
        {
            SqlDataReader reader;
            // The cache scope can change the requested behavior, so the check below uses the value
            // after processing.
            CacheScope.Process(ref behavior, out var options);
            if (behavior != CacheBehavior.Bypass)
                return idCache.GetOrAdd(id, behavior);

            reader = Database.Query(sqlSelectById, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("ID", id));

            using (reader)
                if (reader.Read())
                    return new Content(id)
                    {
                        Size = reader.GetInt64(0), Hash = reader.IsDBNull(1) ? null : reader.GetBytes(1),
                        Modified = reader.GetDateTimeUtc(2), Filename = reader.GetString(3)
                    };
            // No matching row gives null rather than an exception.
            return null;
        }

        public static Content Resolve(Guid parent, byte[] hash, long size, CacheBehavior behavior)
        {
            SqlDataReader reader;
            // The behavior argument is not consulted; this lookup always queries the database.
            CacheScope.Process(out var options);
            reader = Database.Query(sqlResolveHash, QueryHint.SingleRow, options | QueryOptions.None,
                new SqlParameter("Parent", parent), new SqlParameter("Hash", hash), new SqlParameter("Size", size));

            using (reader)
                if (reader.Read())
                    return new Content(reader.GetGuid(0))
                    {
                        Size = reader.GetInt64(1), Hash = reader.IsDBNull(2) ? null : reader.GetBytes(2),
                        Modified = reader.GetDateTimeUtc(3), Filename = reader.GetString(4)
                    };
            // Null means no content under this parent has the same hash and size.
            return null;
        }

        /// <summary>
        /// The query runs only when the caller starts enumerating.
        /// </summary>
        public static IEnumerable<Content> ListByParent(Guid parent)
        
        {
            QueryOptions options;
            CacheScope.Process(out options);
            using (var reader = Database.Query(sqlSelectByParent, QueryHint.Default, options | QueryOptions.None,
                new SqlParameter("ID", parent)))
            while (reader.Read())
                yield return new Content(reader.GetGuid(0))
                {
                    Size = reader.GetInt64(1), Hash = reader.GetBytes(2), Modified = reader.GetDateTimeUtc(3),
                    Filename = reader.GetString(4)
                };
        }

        public static IEnumerable<Content> ListByServer(Guid server, byte? state = null)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            using (var reader = Database.Query(sqlSelectByServer, QueryHint.Default, options | QueryOptions.None, new SqlParameter("Server", server),
                new SqlParameter("State", state == null ? DBNull.Value : (object) state)))
            while (reader.Read())
                yield return new Content(reader.GetGuid(0))
                {
                    Size = reader.GetInt64(1), Hash = reader.IsDBNull(2) ? null : reader.GetBytes(2),
                    Modified = reader.GetDateTimeUtc(3), Filename = reader.GetString(4)
                };
        }

        /// <summary>
        ///     Get the number of items and the total size for a <see cref="Content" />.
        /// </summary>
        /// <param name="parent">the id of the parent</param>
        public static long[] Summary(Guid parent)
        {
            SqlDataReader reader;
            CacheScope.Process(out var options);
            reader = Database.Query(sqlSummary, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("Content", parent));

            using (reader)
            {
                if (!reader.Read())
                    throw new DalException("Not returning first result.");

                // Element 0 is the item count and element 1 is the total size; for 3 items of 10,
                // 20 and 30 bytes the result is {3, 60}.
                return new long[] {reader.GetInt32(0), reader.GetInt64(1)};
            }
        }

        public static void Modify(Guid id, byte[] hash)
        {
            CacheScope.Process(out var options);
            // Only the Hash column changes; the cached copy of this id is not touched here.
            Database.Execute(sqlUpdateHash, options, new SqlParameter("ID", id), new SqlParameter("Hash", hash));
        }

        public static bool Clean()
        {
            CacheScope.Process(out var options);
            // Returns true when at least one row was deleted.
            return Database.Execute(sqlReap, options, 900) > 0;
        }
    }
}
