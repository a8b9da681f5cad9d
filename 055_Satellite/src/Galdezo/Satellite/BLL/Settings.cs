using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// The settings of the satellite (no parent) or of one zone (the zone's ID as parent).
  /// </summary>
  [RestResource]
  public class Settings : EntitySet<string, Setting>
  {
    private static readonly Dictionary<string, SettingInfo> known = new Dictionary<string, SettingInfo>(StringComparer.OrdinalIgnoreCase)
    {
      [Setting.CONTENTMODE] = new SettingInfo(Setting.CONTENTMODE, typeof(ContentMode), SettingAccess.System, ContentMode.OnDemand),
      [Setting.CONTENTINTERVAL] = new SettingInfo(Setting.CONTENTINTERVAL, typeof(int), SettingAccess.System, 60),
      [Setting.CONTENTLINKSCHECKINTERVAL] = new SettingInfo(Setting.CONTENTLINKSCHECKINTERVAL, typeof(int), SettingAccess.System, 60),
      [Setting.CONTENTRECHECKINTERVAL] = new SettingInfo(Setting.CONTENTRECHECKINTERVAL, typeof(int), SettingAccess.System, 60)
    };

    private readonly Guid? parent;
    private readonly SettingPlacement placement;
    private readonly EntityCache<string, DAL.Setting, Setting> cache = new EntityCache<string, DAL.Setting, Setting>(86400, 8);

    internal Settings(Guid? parent, SettingPlacement placement)
    {
      this.parent = parent;
      this.placement = placement;
    }

    public override Entity Parent => parent == null ? null : Zones.BySatellite(EnvironmentContext.System, parent.Value);

    /// <summary>
    /// Describes a known setting; unknown ones are not found.
    /// </summary>
    internal static SettingInfo GetSetting(string id)
    {
      if (id != null && known.TryGetValue(id, out var info))
        return info;
      throw new RestResourceNotFoundException(id);
    }

    internal T GetValue<T>(string key, CacheBehavior behavior = CacheBehavior.Default)
    {
      var setting = Get(EnvironmentContext.System, key, behavior, CacheAccess.Read);
      var value = setting != null ? setting.Value : GetSetting(key).Default;
      return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
    }

    internal void SetValue(EnvironmentContext context, string key, object value)
    {
      var info = GetSetting(key);
      var data = DAL.Settings.Get(parent, info.ID, CacheBehavior.Fresh, CacheAccess.ReadWrite);
      var state = data == null ? DataObjectState.New : data.ObjectState;
      var setting = cache.GetOrAdd(data ?? new DAL.Setting { ID = info.ID, Parent = parent });
      setting.Value = value;
      setting.Commit(context, state);
    }

    public override Setting Get(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      var setting = cache.GetOrAdd(DAL.Settings.Get(parent, id, behavior, access));
      if (setting != null && !setting.Authorized(context, "DAL.SETTING.GET"))
        throw new RestAccessDeniedException();
      return setting;
    }

    public override IEnumerable<Setting> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      foreach (var setting in cache.GetOrAddRange(DAL.Settings.List(parent, behavior, access)))
        if (setting.Authorized(context, "DAL.SETTING.LIST"))
          yield return setting;
    }
  }
}
