using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Galdezo.Cache;
using Galdezo.Satellite.RPC;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// Describes this satellite to a zone's primary server.
  /// </summary>
  internal static class ServerInfoBuilder
  {
    internal static ServerInformation GenerateInformation(Zone zone, bool settings)
    {
      var listener = Config.Configuration.Listeners.FirstOrDefault();
      var address = listener == null || listener.Address == "*" || listener.Address == "+" ? Dns.GetHostName() : listener.Address;

      var info = new ServerInformation
      {
        ID = zone.ServerId,
        Version = BuildInfo.FormatVersion(),
        Name = Environment.MachineName,
        FQDN = Dns.GetHostEntry(string.Empty).HostName,
        IP = address,
        URL = listener == null ? null : $"{(listener.Secure ? "https" : "http")}://{address}:{listener.Port}/"
      };

      if (settings)
      {
        info.Settings = new Dictionary<string, object>();
        foreach (var setting in zone.Settings.List(EnvironmentContext.System, CacheBehavior.Fresh, CacheAccess.Read))
          info.Settings[setting.ID] = setting.Value;
      }

      return info;
    }
  }
}
