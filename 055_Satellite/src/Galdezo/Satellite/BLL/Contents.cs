using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// The content store: each content item is one file, named by its ID, in the configured contents folder.
  /// </summary>
  [RestResource]
  public class Contents : EntitySet<Guid, Content>
  {
    internal static readonly EntityCache<Guid, DAL.Content, Content> Cache = new EntityCache<Guid, DAL.Content, Content>(86400, 8);

    public override Entity Parent => null;

    /// <summary>
    /// The file of a content item.
    /// </summary>
    internal static string GetFilePath(Guid id)
    {
      return Path.Combine(Config.Configuration.Contents.Path, id.ToString("N"));
    }

    internal static bool Exists(Guid id)
    {
      return File.Exists(GetFilePath(id));
    }

    internal static Stream Stream(Guid id)
    {
      return File.Open(GetFilePath(id), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    internal static Stream GetData(Guid id)
    {
      return Stream(id);
    }

    /// <summary>
    /// Marks the content that is recorded as available but whose file is gone as missing, and deletes the files
    /// that no content record names.
    /// </summary>
    internal static int ListBrokenLinks()
    {
      var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      int broken = 0;

      foreach (var data in DAL.Contents.List(CacheBehavior.Fresh, CacheAccess.ReadWrite))
      {
        known.Add(data.ID.ToString("N"));
        if (data.State == (byte)ContentState.Available && !Exists(data.ID))
        {
          data.State = (byte)ContentState.Missing;
          DAL.Contents.Modify(data);
          broken++;
        }
      }

      if (Directory.Exists(Config.Configuration.Contents.Path))
      {
        foreach (var file in Directory.EnumerateFiles(Config.Configuration.Contents.Path))
        {
          if (known.Contains(Path.GetFileName(file)))
            continue;
          try
          {
            File.Delete(file);
            broken++;
          }
          catch (IOException)
          {
          }
        }
      }

      return broken;
    }

    public override Content Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      return Cache.GetOrAdd(DAL.Contents.Get(id, behavior, access));
    }

    public override IEnumerable<Content> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      return Cache.GetOrAddRange(DAL.Contents.List(behavior, access));
    }
  }
}
