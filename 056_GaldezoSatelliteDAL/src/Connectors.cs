/*
 * Reads and writes connector rows. Every single-row read, update, upsert and delete matches on
 * both Parent and ID, which is the table's unique composite index. Get and List first let
 * CacheScope.Process adjust the requested cache behavior and access, and then open each row with
 * that access.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Db;

namespace Galdezo.Satellite.DAL
{
    public static class Connectors
    {
        /// <summary>
        /// A false result from Insert is reported as DalDuplicateException, and Commit runs only
        /// after a successful insert.
        /// </summary>
        public static void Add(Connector data)
        {
            if (!Database.ConnectorTable.Insert(data))
                throw new DalDuplicateException();

            data.Commit();
        }

        /// <summary>
        /// Returns null when no row has both this Parent and this ID.
        /// </summary>
        public static Connector Get(Guid parent, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);

            var dbConnector = Database.ConnectorTable.FirstOrDefault(JsonQuery.And(
                JsonQuery.Equal("Parent", parent),
                JsonQuery.Equal("ID", id)
            ));

            if (dbConnector == null)
                return null;

            return dbConnector.InstanceSelf<Connector>(access);
        }

        /// <summary>
        /// Lazy iterator: CacheScope.Process and the query run only when enumeration starts, and
        /// each row is wrapped as it is yielded.
        /// </summary>
        public static IEnumerable<Connector> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);

            foreach (var i in Database.ConnectorTable.Query(
                JsonQuery.Equal("Parent", parent)
            ))
            {
                yield return i.InstanceSelf<Connector>(access);
            }
        }

        public static void Modify(Connector data)
        {
            Database.ConnectorTable.Update(data, JsonQuery.And(
                JsonQuery.Equal("Parent", data.Parent),
                JsonQuery.Equal("ID", data.ID))
            );

            data.Commit();
        }

        public static void Set(Connector data)
        {
            Database.ConnectorTable.Upsert(data, JsonQuery.And(
                JsonQuery.Equal("Parent", data.Parent),
                JsonQuery.Equal("ID", data.ID))
            );
        }

        /// <summary>
        /// Deletes every connector under the parent and returns true only if at least one row was
        /// removed.
        /// </summary>
        public static bool Clean(Guid parent)
        {
            return Database.ConnectorTable.Remove(JsonQuery.Equal("Parent", parent)) > 0;
        }

        public static bool Remove(Guid parent, Guid id)
        {
            return Database.ConnectorTable.Remove(JsonQuery.And(
                JsonQuery.Equal("Parent", parent),
                JsonQuery.Equal("ID", id)
            )) > 0;
        }
    }
}
