using Galdezo.Cache;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Galdezo.Server.DAL
{
  public static class Authenticators
  {
    #region FIELDS

    #region STATIC

    private static Int64 g_sync;

    private static readonly CacheSynchronizer<Dictionary<Guid, Authenticator>> g_cache;

    private static readonly String g_queryAdd;
    private static readonly String g_queryGet;
    private static readonly String g_queryList;
    private static readonly String g_querySync;
    private static readonly String g_queryModify;
    private static readonly String g_queryRemove;
    #endregion
    #endregion

    #region CONSTRUCTOR

    #region STATIC

    static Authenticators()
    {
      g_cache = new CacheSynchronizer<Dictionary<Guid, Authenticator>>(synchronize);


      #region QUERIES

      #region ADD

      g_queryAdd = @"
        INSERT INTO Authenticators
        (
          ID,
          Parent,
          Name,
          Type,
          Enabled,
          Identifier,
          Description,
          Settings
        )
        VALUES
        (
          @ID,
          @Parent,
          @Name,
          @Type,
          @Enabled,
          @Identifier,
          @Description,
          @Settings
        )";

      #endregion

      #region GET

      g_queryGet = @"
        SELECT
          ID,
          Parent,
          Name,
          Type,
          Enabled,
          Identifier,
          Description,
          Settings,
          CAST (ObjectVersion AS BIGINT) AS ObjectVersion
        FROM
          Authenticators
        WHERE
          ID = @ID";

      #endregion

      #region LIST

      g_queryList = @"
        SELECT
          ID,
          Parent,
          Name,
          Type,
          Enabled,
          Identifier,
          Description,
          Settings,
          CAST (ObjectVersion AS BIGINT) AS ObjectVersion
        FROM
          Authenticators
        WHERE
          Parent = @Parent";

      #endregion

      #region SYNC

      g_querySync = @"

        -- Vs
        SELECT
          CAST (COALESCE(CHANGE_TRACKING_CURRENT_VERSION(), 0) AS BIGINT),
          OBJECT_SCHEMA_NAME(@@PROCID).[CacheDependencies]
      ;

        -- R1
        SELECT
          D.[ID],
          SYS_CHANGE_OPERATION,
          Z.[Parent],
          Z.[Name],
          Z.[Type],
          Z.[Enabled],
          Z.[Identifier],
          Z.[Description],
          Z.[Settings],
          CAST (Z.[ObjectVersion] AS BIGINT)
        FROM
          CHANGETABLE(CHANGES Authenticators, @Vs) AS D
        LEFT JOIN
          [Authenticators] AS Z ON Z.ID = D.ID
        OPTION (RECOMPILE, KEEPFIXED PLAN)";

      #endregion

      #region MODIFY

      g_queryModify = @"
        UPDATE
          [Authenticators]
        SET
          {0}

        WHERE
          ID = @ID";

      #endregion

      #region REMOVE

      g_queryRemove = @"
        DELETE FROM
          [Authenticators]
        WHERE
          ID = @ID";

      #endregion

      #endregion
    }

    #endregion
    #endregion

    #region METHODS

    #region STATIC

    #region PRIVATE

    private static Dictionary<Guid, Authenticator> get(CacheBehavior behavior)
    {
      return (CacheScope.Current?.Get(nameof(behavior), ref behavior, () => g_cache.Value(ref behavior)) ?? g_cache.Value(behavior));
    }

    #endregion

    #region PUBLIC

    /// <summary>
    ///   Add a new <see cref="Authenticator"/> to storage.
    /// </summary>
    /// 
    /// <param name="data">
    ///   The <see cref="Authenticator"/> object to be added.
    /// </param>
    /// <exception cref="DalException">
    ///   Thrown when the data access layer fails to add the objecte to storage.
    /// </exception>
    public static void Add(Authenticator data)
    {
      QueryOptions options;

      CacheScope.Process(out options);

      Database.Execute(g_queryAdd, options,
        new SqlParameter("@ID",            data.ID),
        new SqlParameter("@Parent",        data.Parent),
        new SqlParameter("@Name",          data.Name),
        new SqlParameter("@Type",          data.Type),
        new SqlParameter("@Enabled",       data.Enabled),
        new SqlParameter("@Identifier",    data.Identifier),
        new SqlParameter("@Description",   data.Description   ?? (Object)DBNull.Value),
        new SqlParameter("@Settings",      data.Settings      ?? (Object)DBNull.Value)
      );

      data.ObjectVersion = 0;

      data.Commit();
    }

    /// <summary>
    ///   Returns a <see cref="Authenticator"/> object for the sepcified Id.
    /// </summary>
    /// 
    /// <param name="id">
    ///   The Id of the object to be retrieved.
    /// </param>
    /// <param name="behavior">
    ///   The cache behavior.
    /// </param>
    /// <param name="access">
    ///   The type of required access for the object.
    /// </param>
    /// <returns>
    ///   A <see cref="Authenticator"/> object for the specified <paramref name="id"/>, or null if no object with the specified Id was found.
    /// </returns>
    /// <exception cref="DalException">
    ///   Thrown when the data access layer fails to retrieve the object from storage.
    /// </exception>
    public static Authenticator Get(Guid id, CacheBehavior behavior, CacheAccess access)
    {
      QueryOptions options;

      CacheScope.Process(ref behavior, ref access, out options);

      while (behavior == CacheBehavior.Bypass)
      {
        using (SqlDataReader reader = Database.Query(g_queryGet, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("@ID", id)))
        {
          if (reader.Read() == true)
          {
            Authenticator obj = read(reader, access);

            return obj;
          }
        }

        return null;
      }

      Dictionary<Guid, Authenticator> map = g_cache.Value(behavior);
      Authenticator val;

      return (map.TryGetValue(id, out val) == true ? val.Instance<Authenticator>(access) : null);
    }

    /// <summary>
    ///   Lists all <see cref="Authenticator"/> objects for the specified Parent.
    /// </summary>
    /// 
    /// <param name="parent">
    ///   The parent of the objects to be enumerated.
    /// </param>
    /// <param name="behavior">
    ///   The cache behavior.
    /// </param>
    /// <param name="access">
    ///   The type of required access for the objects.
    /// </param>
    /// <returns>
    ///   A (possibly empty) enumeration of <see cref="Authenticator"/>objects for the specified <paramref name="parent"/>.
    /// </returns>
    public static IEnumerable<Authenticator> List(Guid parent, CacheBehavior behavior, CacheAccess access)
    {
      QueryOptions options;

      CacheScope.Process(ref behavior, ref access, out options);

      while (behavior == CacheBehavior.Bypass)
      {
        using (SqlDataReader reader = Database.Query(g_queryList, QueryHint.Default, options | QueryOptions.None, new SqlParameter("@Parent", parent)))
        {
          while (reader.Read() == true)
          {
            Authenticator obj = read(reader, access);

            yield return obj;
          }
        }

        yield break;
      }

      Dictionary<Guid, Authenticator> map = g_cache.Value(behavior);

      foreach (Authenticator obj in map.Values)
      {
        if (parent.Equals(obj.Parent) == true)
        {
          yield return obj.Instance<Authenticator>(access);
        }
      }
    }

    #region SYNCHRONIZATION

    private static Authenticator read(SqlDataReader reader, CacheAccess access)
    {
      Authenticator obj = new Authenticator(reader.GetGuid(0))
      {
        Parent        = reader.GetGuid(1),
        Name          = reader.GetString(2),
        Type          = reader.GetString(3),
        Enabled       = reader.GetBoolean(4),
        Identifier    = reader.GetString(5),
      };

      obj.Description = !reader.IsDBNull(6) ? reader.GetString(6) : null;
      obj.Settings    = !reader.IsDBNull(7) ? reader.GetString(7) : null;

      obj.ObjectVersion = reader.GetTimestamp(8);

      return obj.InstanceSelf<Authenticator>(access);
    }

    private static Dictionary<Guid, Authenticator> synchronize(Object arg, Dictionary<Guid, Authenticator> map)
    {
      QueryOptions options;

      CacheScope.Process(out options);

      using (SqlDataReader reader = Database.Query(g_querySync, default(QueryHint), (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@Vs", map != null ? g_sync : 0)))
      {
        if (reader.Read() == false)
        {
          throw new DalUnexpectedException("Did not receive Change Vector token.");
        }

        g_sync = reader.GetInt64(0);

        Boolean reset = (reader.GetBoolean(1) == true) && (map != null);

        if (reader.NextResult() == false)
        {
          g_sync = default(Int64);

          throw new DalUnexpectedException("Did not receive track data.");
        }

        Int32 rows = 0;

        while (reader.Read() == true)
        {
          if (rows++ == 0)
          {
            map = (reset == true ? new Dictionary<Guid, Authenticator>(map) : new Dictionary<Guid, Authenticator>((map != null ? map.Count : 0)));
          }

          Guid id = reader.GetGuid(0);
          Char oper = reader.GetString(1)[0];

          switch (oper)
          {
            case 'I':
            case 'U':
              {
                Authenticator obj = new Authenticator(id)
                {
                  Parent        = reader.GetGuid(2),
                  Name          = reader.GetString(3),
                  Type          = reader.GetString(4),
                  Enabled       = reader.GetBoolean(5),
                  Identifier    = reader.GetString(6),
                };

                obj.Description = !reader.IsDBNull(7) ? reader.GetString(7) : null;
                obj.Settings    = !reader.IsDBNull(8) ? reader.GetString(8) : null;

                obj.ObjectVersion = reader.GetTimestamp(9);

                map[id] = obj;
              }
              continue;

            case 'D':
            default:
              map.Remove(id);
              continue;
          }
        }

        if ((rows == 0) && (reset == false))
        {
          map = new Dictionary<Guid, Authenticator>();
        }
      }

      return map;
    }

    #endregion

    /// <summary>
    ///   Commits modifications to the specified <see cref="Authenticator"/>.
    /// </summary>
    /// 
    /// <param name="data">
    ///   The object with modifications.
    /// </param>
    /// <exception cref="DalException">
    ///   Thrown when the data access layer fails to apply the modifications to storage.
    /// </exception>
    public static void Modify(Authenticator data)
    {
      ICollection<String> changed = data.Changed();

      if (changed.Count == 0) return;

      QueryBuilder builder = new QueryBuilder(g_queryModify, new SqlParameter("@ID", data.ID));

      if (changed.Contains(nameof(Authenticator.Name)) == true)
      {
        builder.AddValue(nameof(Authenticator.Name), data.Name);
      }
      if (changed.Contains(nameof(Authenticator.Enabled)) == true)
      {
        builder.AddValue(nameof(Authenticator.Enabled), data.Enabled);
      }
      if (changed.Contains(nameof(Authenticator.Identifier)) == true)
      {
        builder.AddValue(nameof(Authenticator.Identifier), data.Identifier);
      }
      if (changed.Contains(nameof(Authenticator.Description)) == true)
      {
        builder.AddValue(nameof(Authenticator.Description), data.Description ?? (Object)DBNull.Value);
      }
      if (changed.Contains(nameof(Authenticator.Settings)) == true)
      {
        builder.AddValue(nameof(Authenticator.Settings), data.Settings ?? (Object)DBNull.Value);
      }

      QueryOptions options;

      CacheScope.Process(out options);

      Int32 rows = Database.Execute(builder.ToString(), options, builder.Parameters);

      if (rows == 0) return;

      data.Commit();
    }

    /// <summary>
    ///   Removes the <see cref="Authenticator"/> object for the specified Id from storage.
    /// </summary>
    ///
    /// <param name="id">
    ///   The Id of the object to be removed.
    /// </param>
    /// <returns>
    ///   True if an object with the specified <paramref name="id"/> was found and removed, otherwise false.
    /// </returns>
    /// <exception cref="DalException">
    ///   Thrown when the data access layer fails to remove the object from storage.
    /// </exception>
    public static Boolean Remove(Guid id)
    {
      QueryOptions options;

      CacheScope.Process(out options);

      Int32 rows = Database.Execute(g_queryRemove, options,
        new SqlParameter("@ID", id)
      );

      return (rows > 0);
    }

    #endregion
    #endregion
    #endregion
  }
}
