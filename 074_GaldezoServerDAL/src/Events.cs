/*
 * Stores, reads and deletes event rows through the shared Database helper, using whichever
 * connection the Connection property resolves to at each call. Writes pack events into a
 * structured table parameter in chunks of 100, either on the calling thread or on a background
 * task. Reads map each result row back into an Event by column position, so every read query must
 * return its columns in the order CreateEvent expects. Each public method first calls
 * CacheScope.Process and ORs the flags it yields into the query options.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL;

public static class Events
{
    private static readonly string QueryAdd;
    private static readonly string QueryAddBulk;
    private static readonly string QueryGet;
    private static readonly string QueryByChainWithIdentity;
    private static readonly string QueryByChain;
    private static readonly string QueryRemove;
    private static readonly string QueryClear;
    private static readonly string QueryClean;
    private static readonly string QueryCleanUnparented;

    /// <summary>
    /// Null until assigned. While it is null, every call uses Database.Default, and assigning null
    /// restores that fallback.
    /// </summary>
    private static DatabaseConnection? connection;

    public static DatabaseConnection Connection
    {
        get => connection ?? Database.Default;
        set => connection = value;
    }

    /// <summary>
    /// Builds an EventUnion table-valued parameter from events[index] up to, but not including,
    /// index + count, capped at the array end. For example, 250 events with index 200 give rows 200
    /// to 249. Null fields, and a CreatedAt equal to DateTime.MinValue, are written as DBNull.
    /// </summary>
    private static SqlParameter CreateEventList(string name, Event[] events, int index = 0, int count = 100)
    {
        var table = new DataTable();

        var columns = table.Columns;
        var rows = table.Rows;

        columns.AddRange(new[]
        {
            new DataColumn("ID", typeof(Guid)),
            new DataColumn("Parent", typeof(Guid)),
            new DataColumn("Source", typeof(Guid)),
            new DataColumn("Identity", typeof(string)),
            new DataColumn("Type", typeof(byte)),
            new DataColumn("Status", typeof(byte)),
            new DataColumn("Target", typeof(Guid)),
            new DataColumn("Details", typeof(string)),
            new DataColumn("CreatedAt", typeof(DateTime)), // Anything sent here should already be UTC
        });

        // Math.Min keeps the final partial chunk inside the array bounds.
        var end = Math.Min(index + count, events.Length);

        for (var i = index; i < end; i++)
        {
            var item = events[i];

            // The values must follow the column order declared above, because rows.Add matches
            // them by position.
            rows.Add
            (
                item.ID,
                item.Parent,
                item.Source,
                item.Identity ?? (object)DBNull.Value,
                item.Type,
                item.Status,
                item.Target ?? (object)DBNull.Value,
                item.Details ?? (object)DBNull.Value,
                item.CreatedAt != DateTime.MinValue ? item.CreatedAt : (object)DBNull.Value
            );
        }

        return new SqlParameter
        {
            ParameterName = name,
            SqlDbType = SqlDbType.Structured,
            TypeName = "EventUnion",

            Value = table,
        };
    }

    /// <summary>
    /// Runs one Execute per chunk of 100 on the calling thread. For example, 250 events give three
    /// calls, with a one-second pause before the second and third. An empty array makes no database
    /// call.
    /// </summary>
    public static void AddBulk(Event[] events)
    {
        // NOTE: Be careful with the parameter limit within stored procedures!!
        // A sample size of 100 seems to work, but is still a bit risky.
        // Do NOT increment the inner chunk more than 100 to prevent it from breaking!
        Galdezo.DAL.CacheScope.Process(out var cb);

        for (var i = 0; i < events.Length;)
        {
            if (i != 0) // Sleep between batches if we split the set up
                Thread.Sleep(1000);

            Database.Execute(QueryAddBulk, QueryOptions.None | cb, Connection, CreateEventList("@List", events, i, 100));
            // This step must equal the count passed to CreateEventList. A larger step skips
            // events, and a smaller one sends some events twice.
            i += 100;
        }
    }

    // This method avoids waiting for the task to be processed.
    public static void DeferAddBulk(Event[] events)
    {
        // Evaluated on the calling thread before the task starts, and the lambda captures the
        // result.
        Galdezo.DAL.CacheScope.Process(out var cb);

        // LongRunning hints that the scheduler should use a dedicated thread, since the loop can
        // block in Thread.Sleep for many seconds. The caller gets no handle to the task, and any
        // exception ends the loop and is discarded, so failures are not reported back.
        _ = global::System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    for (var i = 0; i < events.Length; i += 100)
                    {
                        if (i != 0)
                            Thread.Sleep(1000);

                        Database.Execute(QueryAddBulk, QueryOptions.None | cb, Connection, CreateEventList("@List", events, i, 100));
                    }
                }
                catch (Exception) { }
            },
            TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Returns the first row of QueryGet as an Event, or null when the query returns no row.
    /// </summary>
    public static Event? Get(Guid id, CacheBehavior behavior)
    {
        Galdezo.DAL.CacheScope.Process(ref behavior, out var cb);

        using var reader = Database.Query
        (
            QueryGet,
            QueryHint.SingleRow,
            cb | QueryOptions.None | (behavior >= CacheBehavior.Stale ? QueryOptions.None : QueryOptions.None),
            Connection,
            new SqlParameter("@ID", id)
        );

        if (reader.Read())
            return CreateEvent(reader);

        return null;
    }

    /// <summary>
    /// This is an iterator, so the query runs only when enumeration begins. The reader stays open
    /// until enumeration finishes or the enumerator is disposed. A null source, target or identity
    /// is sent as DBNull.
    /// </summary>
    public static IEnumerable<Event> List(Guid parent, Guid? source, Guid? target, string? identity, CacheBehavior behavior = CacheBehavior.Default)
    {
        Galdezo.DAL.CacheScope.Process(ref behavior, out var cb);

        using var reader = Database.Query
        (
            QueryByChainWithIdentity,
            QueryHint.Default,
            cb | QueryOptions.None | (behavior >= CacheBehavior.Stale ? QueryOptions.None : QueryOptions.None),
            Connection,
            new SqlParameter("@Parent", parent),
            new SqlParameter("@Source", (object?)source ?? DBNull.Value),
            new SqlParameter("@Target", (object?)target ?? DBNull.Value),
            new SqlParameter("@Identity", (object?)identity ?? DBNull.Value)
        );

        while (reader.Read())
            yield return CreateEvent(reader);
    }

    /// <summary>
    /// Works like the overload above, but uses QueryByChain and adds an optional From/To range.
    /// Each null bound is sent as DBNull.
    /// </summary>
    public static IEnumerable<Event> List(Guid parent, Guid? source, Guid? target, string? identity, DateTime? from, DateTime? to, CacheBehavior behavior = CacheBehavior.Default)
    {
        Galdezo.DAL.CacheScope.Process(ref behavior, out var cb);

        using var reader = Database.Query
        (
            QueryByChain,
            QueryHint.Default,
            cb | QueryOptions.None | (behavior >= CacheBehavior.Stale ? QueryOptions.None : QueryOptions.None),
            Connection,
            new SqlParameter("@Parent", parent),
            new SqlParameter("@Source", (object?)source ?? DBNull.Value),
            new SqlParameter("@Target", (object?)target ?? DBNull.Value),
            new SqlParameter("@Identity", (object?)identity ?? DBNull.Value),
            new SqlParameter("@From", (object?)from ?? DBNull.Value),
            new SqlParameter("@To", (object?)to ?? DBNull.Value)
        );

        while (reader.Read())
            yield return CreateEvent(reader);
    }


    /// <summary>
    /// Reads columns by ordinal: 0 ID, 1 Parent, 2 Source, 3 Identity, 4 Type, 5 Status, 6 Target,
    /// 7 Details, 8 CreatedAt, which mirrors the column order in CreateEventList. Only Identity,
    /// Target and Details are checked for NULL; the other columns are read directly.
    /// </summary>
    private static Event CreateEvent(SqlDataReader reader)
    {
        Event evt = new(reader.GetGuid(0))
        {
            Parent = reader.GetGuid(1),
            Source = reader.GetGuid(2),
            Identity = reader.IsDBNull(3) ? null : reader.GetString(3),
            Type = reader.GetByte(4),
            Status = reader.GetByte(5),
            Target = reader.IsDBNull(6) ? null : reader.GetGuid(6),
            Details = reader.IsDBNull(7) ? null : reader.GetString(7),
            CreatedAt = reader.GetDateTimeUtc(8),
        };

        return evt;
    }
    /// <summary>
    /// Discards the result of Execute, so callers cannot tell whether any rows were removed.
    /// </summary>
    public static void Clear(Guid parent)
    {
        Galdezo.DAL.CacheScope.Process(out var cb);

        Database.Execute
        (
            QueryClear,
            cb | QueryOptions.None,
            1800,
            Connection,
            new SqlParameter("@Parent", parent)
        );
    }

    /// <summary>
    /// Returns true when Execute returns a positive count. A null parent is sent as DBNull.
    /// </summary>
    public static bool Clean(int days, Guid? parent = null)
    {
        Galdezo.DAL.CacheScope.Process(out var cb);

        return Database.Execute
        (
            QueryClean,
            cb | QueryOptions.None,
            1800,
            Connection,
            new SqlParameter("@Days", days),
            new SqlParameter("@Parent", parent == null ? DBNull.Value : (object)parent.Value)
        ) > 0;
    }

    /// <summary>
    /// Takes no parameters, and returns true when Execute returns a positive count.
    /// </summary>
    public static bool CleanUnparented()
    {
        Galdezo.DAL.CacheScope.Process(out var cb);

        return Database.Execute
        (
            QueryCleanUnparented,
            cb | QueryOptions.None,
            1800,
            Connection
        ) > 0;
    }

    /// <summary>
    /// Unlike the other delete methods, passes no 1800 argument to Execute. Returns true when
    /// Execute returns a positive count.
    /// </summary>
    public static bool Remove(Guid id)
    {
        Galdezo.DAL.CacheScope.Process(out var cb);

        return Database.Execute
        (
            QueryRemove,
            cb,
            Connection,
            new SqlParameter("@ID", id)
        ) > 0;
    }
}
