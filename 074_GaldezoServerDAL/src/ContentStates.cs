/*
 * Wraps named database commands that read and change per-server content state rows. Every method
 * first calls CacheScope.Process to get the QueryOptions it passes to Database.Query or
 * Database.Execute, so the cache scope active at the call decides how each command runs. The
 * command names are set once in the static constructor and shared by all methods. Redownload goes
 * through Modify, which commits the passed state only when its update touched a row. Fetch hands
 * back the result of InstanceSelf on the state it read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public static class ContentStates
    {
        private static readonly string selectStatus;
        private static readonly string selectSource;
        private static readonly string updateCommit;
        private static readonly string updateModify;
        private static readonly string deleteRemove;
        private static readonly string deleteReset;
        private static readonly string selectItemState;
        
        /// <summary>
        /// gets the overall status of the server
        /// </summary>
        /// <param name="serverId">the identifier of the server</param>
        /// <returns>the status [all,ok,failed,size,copied]</returns>
        public static Int64[] Status(Guid serverId)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            using (var rdr = Database.Query(selectStatus, QueryHint.SingleResultSet, options | QueryOptions.None, new SqlParameter("@serverId", serverId)))
            {
                // a missing row is an error here, unlike Fetch, which returns null for the same
                // case
                if (rdr.Read() == false)
                    throw new Galdezo.DAL.DalException("failed to get site state");

                // the first three columns are read as Int32 and widened to long, the last two as
                // Int64, and any null column becomes 0
                return new long[]
                {
                    rdr.IsDBNull(0) ? 0 : rdr.GetInt32(0),
                    rdr.IsDBNull(1) ? 0 : rdr.GetInt32(1),
                    rdr.IsDBNull(2) ? 0 : rdr.GetInt32(2),
                    rdr.IsDBNull(3) ? 0 : rdr.GetInt64(3),
                    rdr.IsDBNull(4) ? 0 : rdr.GetInt64(4)
                };
            }
        }
        
        /// <summary>
        /// gets all the sources of the given item
        /// </summary>
        /// <param name="serverId">the identifier of the server</param>
        /// <param name="id">the item to enumerate sources for</param>
        /// <returns>a source uri of the item</returns>
        public static IEnumerable<Uri> Sources(Guid serverId, Guid id)
        {
            // as an iterator this runs no query until the result is enumerated, and the reader
            // stays open until enumeration ends or the enumerator is disposed
            QueryOptions options;
            CacheScope.Process(out options);
            using (var rdr = Database.Query(selectSource, QueryHint.Default, options | QueryOptions.None, new SqlParameter("@parentId", id), new SqlParameter("@serverId", serverId)))
                while (rdr.Read())
                    yield return new Uri(rdr.GetString(0));
        }

        /// <summary>
        /// runs the commit update for one item of a server and discards the affected row count
        /// </summary>
        public static void Commit(Guid serverId, Guid id)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            Database.Execute(updateCommit, options,  
                new SqlParameter("@parentId", id), 
                new SqlParameter("@serverId", serverId));
        }

        public static void Modify(ContentState data)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // the item's id is bound to @parent and data.Entity to @serverId; when Execute reports
            // 0 rows changed the method returns before the state is committed
            if (0 == Database.Execute(updateModify, options,
                new SqlParameter("@parent", data.Parent),
                new SqlParameter("@serverId", data.Entity),
                new SqlParameter("@state", data.State)))
                return ;
            
            // we want to commit this directly
            data.Commit();
        }

        public static bool Remove(Guid serverId, Guid id)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // true when at least one row was deleted, false when none matched
            return 0 < Database.Execute(deleteRemove, options, 
                new SqlParameter("@parentId", id),
                new SqlParameter("@serverId", serverId));   
        }

        public static int Reset(Guid serverId)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // returns the number of rows the command affected, which can be 0
            return Database.Execute(deleteReset, options, 
                new SqlParameter("@serverId", serverId));
        }

        public static ContentState Fetch(Guid serverId)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            using (var rdr = Database.Query( selectItemState, QueryHint.SingleResultSet, options, new SqlParameter("@serverId", serverId)))
            {
                // no row for the server gives null rather than an exception
                if (rdr.Read() == false)
                    return null;
                
                // Entity comes from the argument, not the reader; column 0 is read as a guid and
                // column 1 as a byte, and the object returned is whatever InstanceSelf gives back
                // with read-write cache access
                return new ContentState()
                {
                    Entity = serverId,
                    Parent = rdr.GetGuid(0),
                    State = rdr.GetByte(1)
                }.InstanceSelf<ContentState>(CacheAccess.ReadWrite);
            
            }
        }

        public static void Redownload(Guid serverId, Guid id)
        {
            // sets the item's state back to 0 through Modify, so it is committed only if that
            // update matched a row
            Modify(new ContentState()
            {
                Entity = serverId,
                Parent = id,
                State = 0
            });
        }
        
        static ContentStates()
        {
            selectStatus = "SelectStatesForServer";
            selectSource = "SelectContentSources";
            updateCommit = "UpdateStateCommit";
            updateModify = "UpdateModifyState";
            deleteRemove = "DeleteContentsForServer";
            deleteReset = "DeleteFailedForServer";
            selectItemState = "SelectItemState";
        }
    }
}
