namespace Galdezo.Agent.BLL
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Galdezo.Agent.Config;
  using Galdezo.Cache;
  using Galdezo.Rest;

  /// <summary>
  /// Zone instance manager.
  /// </summary>
  public sealed class Zones : EntitySet<Guid, Zone>
  {
    private static readonly object sync = new object();
    private static volatile Dictionary<Guid, Zone> data = new Dictionary<Guid, Zone>();

    #region Properties

    /// <inheritdoc />
    public override Entity Parent
    {
      get { return null; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Constructor, initialize the zone manager.
    /// </summary>
    internal Zones()
    {
      Initialize();
    }


    #endregion

    #region Methods

    /// <summary>
    /// Initialize the zones.
    /// </summary>
    private void Initialize()
    {
      // Prepare the zone buffer.
      var zones = new Dictionary<Guid, Zone>(data.Count);

      lock (sync)
      {
        // Read all zones from the database.
        foreach (var dal in DAL.Zones.List(CacheBehavior.Fresh, CacheAccess.ReadWrite))
        {
          // Add the zone in the buffer.
          zones[dal.ID] = new Zone(dal);
        }

        // Link the zone buffer.
        data = zones;
      }
    }

    /// <summary>
    /// Clean zone cache and unused zones.
    /// </summary>
    /// <param name="context">The current context.</param>
    /// <param name="expiresAt">The validity of the zone cache in minutes.</param>
    public void Clean(EnvironmentContextToken context, TimeSpan expiresAt)
    {
      // Calculate the cache expiry date.
      var expires = DateTime.UtcNow - expiresAt;

      // Check all zone caches.
      lock (sync)
      {
        foreach (var zone in data.Values.ToList())
        {
          // Check if the zone is not an agent zone and its cache has expired.
          if (zone.LastUpdated <= expires && !zone.IsAgentZone)
          {
            // Clean the zone data.
            zone.PackageSet.DeleteAll(context);
            zone.Workspaces.ClearAll(context);
            zone.Contents.DeleteAll(context);
            zone.Delete(context);

            // Forget the zone data: create a copy of the dictionary, remove the zone and link
            // it to the main dictionary atomically.
            var copy = new Dictionary<Guid, Zone>(data);
            copy.Remove(zone.ID);
            data = copy;
          }
        }
      }
    }

    #endregion

    #region GetOrCreate(...)

    /// <summary>
    /// Returns a normalized URL string but without the last part of the path.
    /// </summary>
    /// <param name="uri">The URI of the zone server.</param>
    /// <returns>The normalized URL string.</returns>
    internal static string NormalizeUri(Uri uri)
    {
      // Find the last '/' separator.
      int hierarchy = uri.AbsolutePath.LastIndexOf('/');

      // Scheme of the zone server.
      var scheme = uri.Scheme;

      // Prepare the zone address.
      return (scheme + "://" + uri.DnsSafeHost + (!uri.IsDefaultPort ? ":" + uri.Port.ToString() : "") + (hierarchy != -1 ? uri.AbsolutePath.Substring(0, hierarchy) : uri.AbsolutePath.TrimEnd('/'))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the zone for the specified zone server, creating it if it does not exist.
    /// </summary>
    /// <param name="context">The current execution context.</param>
    /// <param name="uri">The configured zone uri.</param>
    /// <param name="guid">The zone id if there is a predefined id.</param>
    /// <returns>The zone associated with the zone server.</returns>
    internal static Zone GetOrCreate(EnvironmentContextToken context, Guid guid, Uri uri)
    {
      // Prepare the zone variable.
      Zone zone;

      // Check if the zone is loaded.
      if (!data.TryGetValue(guid, out zone))
      {
        // Find the zone by its uri.
        if ((zone = FindByUri(context, uri)) == null)
        {
          // Prepare the zone.
          var tail = new DAL.Zone()
          {
            ID = guid,
            Uri = NormalizeUri(uri),
            Device = Guid.Empty
          };

          // Sync the zone list.
          lock (sync)
          {
            // Check the zone list again.
            if (!data.TryGetValue(guid, out zone))
            {
              // Find the zone by its uri.
              zone = FindByUri(context, uri);
            }

            // If the zone does not exist.
            if (zone == null)
            {
              // Add zone data to the database with the specified id.
              Database.Zones.Add(context, zone = new Zone(tail));
            }
          }
        }
      }

      // Check if the zone is authorized.
      if (!zone.Authorized(context, $"{uri}:agent"))
      {
        throw new RestAccessDeniedException();
      }

      // Return the zone.
      return zone;
    }

    #endregion

    #region GetPrimaryZone(...)

    /// <summary>
    /// Returns the primary zone. The primary zone overrides the default zone found in the agent config.
    /// </summary>
    public static Zone Primary
    {
      get
      {
        if (Configuration.Agent.Zone == null)
        {
          return null;
        }

        return GetOrCreate(EnvironmentContextToken.System, Guid.Empty, Configuration.Agent.Zone);
      }
    }

    #endregion

    #region Get all services...

    /// <summary>
    /// Returns the specified zone.
    /// </summary>
    /// <param name="context">The current execution context.</param>
    /// <param name="id">The id of the zone to return data for.</param>
    /// <param name="behavior">The cache behavior.</param>
    /// <param name="access">The cache access.</param>
    /// <returns>The zone or <c>null</c> if no such zone exists.</returns>
    /// <exception cref="DataException">If the data could not be loaded.</exception>
    public override Zone Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      // Check if the item exists.
      if (!data.TryGetValue(id, out var zone))
      {
        // The zone does not exist.
        return null;
      }

      // Check if the zone is authorized.
      if (!zone.Authorized(context, $"identifier:zone:read"))
      {
        throw new RestAccessDeniedException();
      }

      // Return the zone.
      return zone;
    }

    /// <summary>
    /// Returns the specified zone.
    /// </summary>
    /// <param name="context">The current execution context.</param>
    /// <param name="id">The id of the zone to return data for.</param>
    /// <param name="behavior">The cache behavior.</param>
    /// <param name="access">The cache access.</param>
    /// <returns>The zone or <c>null</c> if no such zone exists.</returns>
    /// <exception cref="DataException">If the data could not be loaded.</exception>
    internal static Zone FindById(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      // Check if the item exists.
      if (!data.TryGetValue(id, out var zone))
      {
        // The zone does not exist.
        return null;
      }

      // Check if the zone is authorized.
      if (!zone.Authorized(context, $"identifier:zone:read"))
      {
        throw new RestAccessDeniedException();
      }

      // Return the zone.
      return zone;
    }

    /// <summary>
    /// Returns the zone based on the given URI.
    /// </summary>
    /// <param name="context">The current execution context.</param>
    /// <param name="uri">The uri to the zone server.</param>
    /// <returns>The most recently updated matching zone or <c>null</c> if none matches.</returns>
    internal static Zone FindByUri(EnvironmentContextToken context, Uri uri)
    {
      // Prepare the list.
      var list = new List<Zone>();

      // Normalize the uri.
      string zone = NormalizeUri(uri);

      // Check all zones.
      foreach (var item in data)
      {
        // Check if the uri of the zone matches.
        if (String.Equals(zone, item.Value.Uri, StringComparison.Ordinal) && item.Value.Authorized(context, "agent:zone:read"))
        {
          // Add the zone.
          list.Add(item.Value);
        }
      }

      // Sort the list by timestamp.
      if (list.Count > 0)
      {
        list.Sort((a, b) => b.LastUpdated.CompareTo(a.LastUpdated));

        return list[0];
      }

      // Return matching uri.
      return null;
    }

    /// <summary>
    /// Returns all zones.
    /// </summary>
    /// <param name="context">The current execution context.</param>
    /// <param name="behavior">The cache behavior.</param>
    /// <param name="access">The cache access.</param>
    /// <returns>The list of zones.</returns>
    public override IEnumerable<Zone> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      // Return all zones.
      foreach (var item in data.Values)
      {
        // Check if the zone is authorized.
        if (item.Authorized(context, "identifier:zone:read"))
        {
          yield return item;
        }
      }
    }

    #endregion

    /// <inheritdoc />
    public override void Add(EnvironmentContextToken context, Zone entity)
    {
      // Check if the zone is a new zone.
      if (entity.ObjectState != global::Galdezo.DAL.DataObjectState.New)
      {
        throw new ArgumentException($"Unable to add zones with predefined ids.", nameof(entity));
      }

      // Sync the data.
      lock (sync)
      {
        // Commit the changes.
        entity.Commit(context);

        // .NET 5 - Create a copy of the dictionary, add the new zone and link
        //          it to the main dictionary atomically.
        var copy = new Dictionary<Guid, Zone>(data);
        copy[entity.ID] = entity;
        data = copy;
      }
    }

    #region Overrides

    /// <summary>
    /// Called when the zone has been committed to the database.
    /// </summary>
    /// <param name="zone">The zone that committed.</param>
    /// <param name="previousId">The committed zone on change otherwise null.</param>
    internal static void UpdateCache(Zone zone, Guid? previousId)
    {
      // Sync the data.
      lock (sync)
      {
        // .NET 5 - Create a copy of the dictionary, add the new zone and link
        //          it to the main dictionary atomically.
        var copy = new Dictionary<Guid, Zone>(data) { [zone.ID] = zone };

        // Remove the previous id if it has been modified.
        if (previousId.HasValue)
        {
          copy.Remove(previousId.Value);
        }

        // Link the dictionary.
        data = copy;
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Logout all sessions of all zones includes server session.
    /// </summary>
    public static void Logout()
    {
      foreach (var item in data)
      {
        item.Value.SyncServers();
      }
    }

    /// <summary>
    /// Logout all session of all zones expect server session.
    /// </summary>
    /// <param name="sessionId"></param>
    public static void Logout(int sessionId)
    {
      foreach (var item in data)
      {
        item.Value.LogoutSessions(sessionId);
      }
    }

    #endregion
  }
}
