/*
 * Reads and writes rows of the Context table, serving reads either straight from SQL or from a
 * cached dictionary keyed by Context ID. Each public method first lets CacheScope.Process adjust
 * the cache behavior, access and query options. When the resulting behavior is Bypass the rows are
 * queried directly; otherwise GetContexts supplies the dictionary, which Synchronize builds and
 * refreshes through SQL Server change tracking. The static field sver carries the last change
 * version from one Synchronize call to the next. Add, Modify and Remove only execute SQL and never
 * edit the cached dictionary, so cached reads see those writes only after a later Synchronize.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public static class Contexts
    {
        /// <summary>
        /// Wraps Synchronize; its Value call yields the current dictionary, which GetContexts uses
        /// directly when no cache scope provides one.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, Context>> sync;
        private static readonly string insert;
        private static readonly string selectSingle;
        private static readonly string selectByParent;
        private static readonly string selectList;
        private static readonly string synchronize;
        private static readonly string update;
        private static readonly string delete;
        
        private static long sver;
        


        /// <summary>
        /// Prefers the dictionary held by the current CacheScope under a fixed key, with a factory
        /// that asks sync for it; when there is no current scope or it yields null, sync is asked
        /// directly.
        /// </summary>
        private static Dictionary<Guid, Context> GetContexts(CacheBehavior behavior)
        {
            Dictionary<Guid, Context> result;

            // behavior is passed by ref into the scope's Get and is also captured by the factory,
            // so the factory sees any change the scope makes to it.
            if ((result = CacheScope.Current?.Get<Dictionary<Guid, Context>>("Facade.Galdezo.Contexts.ctx", ref behavior, () => sync.Value(ref behavior))) == null)
            {
                result = sync.Value(behavior);
            }

            return result;
        }

        /// <summary>
        /// Inserts a new row from every field of data except ObjectVersion; a null Description or
        /// Filter is sent as SQL NULL.
        /// </summary>
        public static void           Add(Context data)
        {
            QueryOptions options;
            
            CacheScope.Process(out options);

            Database.Execute(insert, options,   new SqlParameter("@Context", data.ID),
                                                new SqlParameter("@Parent", data.Parent),
                                                new SqlParameter("@Name", data.Name),
                                                new SqlParameter("@Type", data.Type),
                                                new SqlParameter("@Enabled", data.Enabled),
                                                new SqlParameter("@Priority", data.Priority),
                                                new SqlParameter("@Authenticator", data.Authenticator),
                                                new SqlParameter("@Description", data.Description ?? (object)DBNull.Value),
                                                new SqlParameter("@Filter", data.Filter ?? (object)DBNull.Value));

            // The insert reads nothing back, so the version is set to 0 locally before Commit.
            data.ObjectVersion = 0;
            
            data.Commit();
        }
        public static Context        Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
        
            CacheScope.Process(ref behavior, ref access, out options);

            // Bypass reads the row from the database; every other behavior looks the ID up in the
            // cached dictionary and returns its Instance for the requested access. Both paths
            // return null when the ID is not found.
            if (behavior == CacheBehavior.Bypass)
            {
                using (var reader = Database.Query(selectSingle, QueryHint.SingleRow, options | QueryOptions.ReadOnly, new SqlParameter("@Context", id)))
                {
                    if (reader.Read())
                    {
                        return Get(reader, access);
                    }
                }
            }
            else
            {
                if (GetContexts(behavior).TryGetValue(id, out var ctx))
                {
                    return ctx.Instance<Context>(access);
                }
            }

            return null;
        }
        /// <summary>
        /// The cached path scans every entry and matches the name with an ordinal, case-insensitive
        /// comparison, returning the first hit in dictionary order; the database path leaves name
        /// matching to SQL equality on [Name].
        /// </summary>
        public static Context        Get(Guid parent, string name, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
        
            CacheScope.Process(ref behavior, ref access, out options);
            
            if (behavior == CacheBehavior.Bypass)
            {
                using (var reader = Database.Query(selectByParent, QueryHint.SingleRow, options | QueryOptions.ReadOnly, new SqlParameter("@Parent", parent), new SqlParameter("@Name", name)))
                {
                    if (reader.Read())
                    {
                        return Get(reader, access);
                    }
                }
            }
            else
            {
                foreach (var pair in GetContexts(behavior))
                {
                    if (parent.Equals(pair.Value.Parent) && name.Equals(pair.Value.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return pair.Value.Instance<Context>(access);
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Because this is an iterator, nothing runs, including CacheScope.Process, until the
        /// caller starts enumerating; on the Bypass path the reader stays open until enumeration
        /// ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<Context> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
        
            CacheScope.Process(ref behavior, ref access, out options);

            if (behavior == CacheBehavior.Bypass)
            {
                using (var reader = Database.Query(selectList, QueryHint.Default, options | QueryOptions.ReadOnly, new SqlParameter("@Parent", parent)))
                {
                    while (reader.Read())
                    {
                        yield return Get(reader, access);
                    }
                }
            }
            else
            {
                foreach (var pair in GetContexts(behavior).Values)
                {
                    if (parent.Equals(pair.Parent))
                    {
                        yield return pair.Instance<Context>(access);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a row by ordinal, so the column order of selectSingle, selectByParent and
        /// selectList must stay in step with these indexes, with ObjectVersion last at index 9.
        /// </summary>
        private static Context       Get(SqlDataReader data, CacheAccess access)
        {
            var ctx = new Context(data.GetGuid(0)) { Parent     = data.GetGuid(1), Name    = data.GetString(2), Type = data.GetByte(3),
                                                     Enabled    = data.GetBoolean(4),
                                                     Priority   = data.GetInt32(5),
                                                     Authenticator   = data.GetBoolean(6),
                                                     Description     = !data.IsDBNull(7) ? data.GetString(7) : null,
                                                     Filter          = !data.IsDBNull(8) ? data.GetString(8) : null,
                                                     ObjectVersion   = data.GetTimestamp(9), };
            
            return ctx.InstanceSelf<Context>(access);
        }
        /// <summary>
        /// Refresh callback for sync: given the previous dictionary, or null on first load, it
        /// returns the dictionary to cache. With a previous dictionary it asks for changes since
        /// sver; otherwise it sends 0. The first result set carries the new version and a flag, and
        /// the second carries changed rows, each applied as an upsert or a removal.
        /// </summary>
        private static Dictionary<Guid, Context> Synchronize(object _, Dictionary<Guid, Context> register)
        {
            Dictionary<Guid, Context> result;
            QueryOptions options;
            
            CacheScope.Process(out options);
            
            result = register;
            
            using (var reader = Database.Query(synchronize, QueryHint.Default, (options | QueryOptions.ReadOnly | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@Version", register != null ? sver : 0)))
            {
                if (!reader.Read())
                {
                    throw new DalUnexpectedException("Failed to obtain version. This query should alway succeed");
                }

                sver = reader.GetInt64(0);

                // The flag is 1 when @Version is 0 or above the minimum valid change-tracking
                // version. Example: with a previous dictionary, flag 1 means the rows are applied
                // to a copy of it, while flag 0 means a fresh dictionary is filled only from the
                // returned rows.
                var wipe = reader.GetBoolean(1) && register != null;

                if (!reader.NextResult())
                {
                    // With the version reset, the next refresh that has a previous dictionary
                    // sends @Version 0.
                    sver = 0;
                    
                    throw new DalUnexpectedException("Failed to obtain first resultset. This data should be available");
                }

                var count = 0;
                
                while (reader.Read())
                {
                    // The result dictionary is created only when the first change row arrives, so
                    // a refresh with no rows leaves result pointing at register.
                    if (count++ == 0)
                    {
                        // register itself is never modified: updates go either into a copy of it
                        // or into an empty dictionary sized to its count.
                        result = wipe ? new Dictionary<Guid, Context>(register) : new Dictionary<Guid, Context>(register?.Count ?? 0);
                    }

                    var id = reader.GetGuid(0);
                    // The change operation is taken as its first character.
                    var ty = reader.GetString(1)[0];

                    switch (ty)
                    {
                        case 'I':
                        case 'U':
                        {
                            // Column indexes here are one higher than in the private Get mapping,
                            // because index 1 holds the change operation.
                            result[id] = new Context(id) { Parent   = (Guid)reader[2], Name      = (string)reader[3], Type = (byte)reader[4],
                                                           Enabled  = (bool)reader[5],
                                                           Priority = (int)reader[6],
                                                           Authenticator   = (bool)reader[7],
                                                           Description     =           !reader.IsDBNull(8) ? reader.GetString(8) : null,
                                                           Filter          =           !reader.IsDBNull(9) ? reader.GetString(9) : null,
                                                           ObjectVersion   = reader.GetTimestamp(10), };
                    
                            break;
                        }
                        case 'D':
                        // 'D' and any unrecognised operation remove the ID; removing a key that is
                        // absent has no effect.
                        default:
                        {
                            result.Remove(id);
                            break;
                        }
                    }
                }
                
                // No rows and no copy gives an empty dictionary, for example on a first load of an
                // empty table. With a copy requested and no rows, register itself is returned
                // unchanged.
                if (count == 0 && !wipe)
                {
                    result = new Dictionary<Guid, Context>();
                }
            }
            
            return result;
        }

        /// <summary>
        /// Writes only the changed columns among Name, Enabled, Priority, Authenticator,
        /// Description and Filter, so changes to Parent or Type are not written by this method.
        /// When nothing changed it returns without touching the database.
        /// </summary>
        public static void            Modify(Context data)
        {
            var changed = data.Changed();

            if (changed.Count == 0)
            {
                return;
            }
            
            // The update template keeps a literal {0} after SET, and AddValue calls supply the
            // column assignments.
            var builder = new QueryBuilder(update, new SqlParameter("@Context", data.ID));
            
            if (changed.Contains("Name"))                 builder.AddValue("Name", data.Name);
            if (changed.Contains("Enabled"))              builder.AddValue("Enabled", data.Enabled);
            if (changed.Contains("Priority"))             builder.AddValue("Priority", data.Priority);
            if (changed.Contains("Authenticator"))        builder.AddValue("Authenticator", data.Authenticator);
            if (changed.Contains("Description"))          builder.AddValue("Description", data.Description ?? (object)DBNull.Value);
            if (changed.Contains("Filter"))               builder.AddValue("Filter", data.Filter ?? (object)DBNull.Value);

            QueryOptions options;

            CacheScope.Process(out options);

            // When no row was updated, for instance because the ID no longer exists, Commit is
            // skipped.
            if (Database.Execute(builder.ToString(), options, builder.Parameters) == 0)
            {
                return;
            }

            data.Commit();
        }

        /// <summary>
        /// True when at least one row was deleted, false when the ID matched nothing.
        /// </summary>
        public static bool            Remove(Guid id)
        {
            QueryOptions options;

            CacheScope.Process(out options);

            return Database.Execute(delete, options, new SqlParameter("@Context", id)) > 0;
        }

        /// <summary>
        /// Builds every SQL text once, with Constants.Schema interpolated as the schema name.
        /// </summary>
        static Contexts()
        {
            sync = new CacheSynchronizer<Dictionary<Guid, Context>>(Synchronize);
            insert = $@"

INSERT INTO {Constants.Schema}.[Context]
        ([Context]
        ,[Parent]
        ,[Name]
        ,[Type]
        ,[Enabled]
        ,[Priority]
        ,[Authenticator]
        ,[Description]
        ,[Filter])
VALUES  (@Context
        ,@Parent
        ,@Name
        ,@Type
        ,@Enabled
        ,@Priority
        ,@Authenticator
        ,@Description
        ,@Filter)

";
            selectSingle = $@"

SELECT  [Context]
        ,[Parent]
        ,[Name]
        ,[Type]
        ,[Enabled] 
        ,[Priority]
        ,[Authenticator] 
        ,[Description]
        ,[Filter]
        ,[ObjectVersion]
FROM  {Constants.Schema}.[Context]
WHERE [Context]      = @Context

";
            selectByParent = $@"

SELECT  [Context] 
        ,[Parent] 
        ,[Name] 
        ,[Type] 
        ,[Enabled] 
        ,[Priority] 
        ,[Authenticator]
        ,[Description]
        ,[Filter] 
        ,[ObjectVersion] 
FROM  {Constants.Schema}.[Context] 
WHERE [Parent]      = @Parent 
  AND [Name]        = @Name

";

            selectList = $@"

SELECT  [Context] 
        ,[Parent] 
        ,[Name] 
        ,[Type] 
        ,[Enabled] 
        ,[Priority] 
        ,[Authenticator]
        ,[Description]
        ,[Filter] 
        ,[ObjectVersion] 
FROM  {Constants.Schema}.[Context] 
WHERE [Parent]      = @Parent

";

            // Runs under snapshot isolation so both result sets read one consistent view, then
            // switches back to read committed. The first SELECT returns a row only when @Version
            // is below @Last, and its bit is 0 when a nonzero @Version is at or below the table's
            // minimum valid version. The second SELECT joins the changes to the current rows and
            // returns them only when @Version is 0 or at least that minimum.
            synchronize = $@"

SET TRANSACTION ISOLATION LEVEL SNAPSHOT;

DECLARE @Last AS bigint = CONVERT(bigint, GREATEST(CHANGE_TRACKING_CURRENT_VERSION(), @@DBTS));
DECLARE @Most AS bigint = CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'{Constants.Schema}.[Context]'))

SELECT @Last AS [LastChange]
        ,CAST(CASE WHEN @Version <= @Most AND @Version > 0 THEN 0 ELSE 1 END as bit)
WHERE @Version < @Last

SELECT  [Context].[Context] 
        ,[SYS_CHANGE_OPERATION]
        ,[Parent] 
        ,[Name] 
        ,[Type] 
        ,[Enabled] 
        ,[Priority]
        ,[Authenticator]
        ,[Description]
        ,[Filter] 
        ,[ObjectVersion] 
FROM CHANGETABLE(CHANGES {Constants.Schema}.[Context], @Version) AS [C]
JOIN  {Constants.Schema}.[Context] AS [Context] ON [C].[Context] = [Context].[Context] 
WHERE @Version >= @Most 
   OR @Version = 0

SET TRANSACTION ISOLATION LEVEL READ COMMITTED

";
            // Only the first part is interpolated; the verbatim "{0}" is concatenated unformatted,
            // so the literal placeholder survives for QueryBuilder.
            update = $@"
UPDATE {Constants.Schema}.[Context] 
SET " + @"{0}

WHERE [Context] = @Context
";

            delete = $@"

DELETE 
FROM  {Constants.Schema}.[Context]
WHERE [Context] = @Context

";
        }
    }
}
