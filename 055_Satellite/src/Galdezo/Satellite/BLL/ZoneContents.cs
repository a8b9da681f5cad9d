using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Satellite.RPC;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// The content of a zone, by the primary server's content IDs; each maps to an item of the content store,
  /// which zones share when size and hash match.
  /// </summary>
  [RestResource]
  public class ZoneContents : EntitySet<Guid, Content>
  {
    private readonly Guid zoneId;

    internal ZoneContents(Guid zoneId)
    {
      this.zoneId = zoneId;
    }

    private Zone Zone => Database.Zones.Get(EnvironmentContext.System, zoneId, CacheBehavior.Default, CacheAccess.Read);

    public override Entity Parent => Zone;

    public override Content Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      var link = DAL.ZoneContents.Get(zoneId, id, behavior, CacheAccess.Read);
      return link == null ? null : Database.Contents.Get(context, link.Content, behavior, access);
    }

    public override IEnumerable<Content> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      foreach (var link in DAL.ZoneContents.List(zoneId, behavior, CacheAccess.Read).ToList())
      {
        var content = Database.Contents.Get(context, link.Content, behavior, access);
        if (content != null)
          yield return content;
      }
    }

    /// <summary>
    /// Synchronizes the zone's content with the primary server: what it no longer has is dropped, what is new is
    /// recorded and queued for replication. Returns the number of content items the zone then has.
    /// </summary>
    internal int ListReplicationComplete()
    {
      var primary = Zone.RpcConnection.EnsureIncoming(null, true);
      var known = DAL.ZoneContents.List(zoneId, CacheBehavior.Fresh, CacheAccess.Read).Select(link => link.ID).ToList();

      foreach (var sync in primary.Content.Sync(known))
      {
        if (sync.Operation == ContentOperation.Delete)
        {
          DAL.ZoneContents.Remove(zoneId, sync.ID);
          continue;
        }

        var content = Add(sync);
        if (content != null)
          ContentReplicator.EnqueueTask(content, new[] { primary }, sync.ID, sync.DirectAccessUri);
      }

      return DAL.ZoneContents.List(zoneId, CacheBehavior.Fresh, CacheAccess.Read).Count();
    }

    /// <summary>
    /// Drops the cached files of the zone's content beyond the first <paramref name="keep"/> ones, where no other
    /// zone uses them. Returns the number dropped.
    /// </summary>
    internal int ListReplicationMissing(int keep)
    {
      int dropped = 0;
      foreach (var link in DAL.ZoneContents.List(zoneId, CacheBehavior.Fresh, CacheAccess.Read).Skip(keep).ToList())
      {
        if (DAL.ZoneContents.ListByContent(link.Content, CacheBehavior.Fresh, CacheAccess.Read).Any(other => other.Parent != zoneId))
          continue;

        var data = DAL.Contents.Get(link.Content, CacheBehavior.Fresh, CacheAccess.ReadWrite);
        if (data == null || data.State != (byte)ContentState.Available || !Contents.Exists(data.ID))
          continue;

        try
        {
          File.Delete(Contents.GetFilePath(data.ID));
        }
        catch (IOException)
        {
          continue;
        }

        data.State = (byte)ContentState.Missing;
        DAL.Contents.Modify(data);
        dropped++;
      }
      return dropped;
    }

    /// <summary>
    /// Queues again the zone's content whose replication failed. Returns the number queued.
    /// </summary>
    internal int ListUpstreamMissingContent()
    {
      PrimaryServerClient primary = null;
      int queued = 0;
      foreach (var link in DAL.ZoneContents.List(zoneId, CacheBehavior.Fresh, CacheAccess.Read).ToList())
      {
        var data = DAL.Contents.Get(link.Content, CacheBehavior.Fresh, CacheAccess.ReadWrite);
        if (data == null || data.State != (byte)ContentState.Unavailable)
          continue;

        data.State = (byte)ContentState.Missing;
        DAL.Contents.Modify(data);

        primary = primary ?? Zone.RpcConnection.EnsureIncoming(null, true);
        if (ContentReplicator.EnqueueTask(Database.Contents.Get(EnvironmentContext.System, data.ID, CacheBehavior.Fresh), new[] { primary }, link.ID) != null)
          queued++;
      }
      return queued;
    }

    /// <summary>
    /// Records a content item of the primary server for this zone; a stored item of the same size and hash is
    /// shared.
    /// </summary>
    private Content Add(ContentSync sync)
    {
      var data = DAL.Contents.Add(new DAL.Content
      {
        State = (byte)ContentState.Missing,
        Size = sync.Size ?? 0,
        Hash = sync.Hash == null ? null : Convert.FromHexString(sync.Hash),
        Modified = sync.Modified ?? DateTime.UtcNow
      }, out _);

      if (DAL.ZoneContents.Get(zoneId, sync.ID, CacheBehavior.Fresh, CacheAccess.Read) == null)
      {
        DAL.ZoneContents.Add(new DAL.ZoneContent
        {
          ID = sync.ID,
          Parent = zoneId,
          Content = data.ID,
          Filename = sync.Filename,
          Modified = sync.Modified
        });
      }

      return Database.Contents.Get(EnvironmentContext.System, data.ID, CacheBehavior.Fresh);
    }
  }
}
