using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Galdezo.Citrix;
using Galdezo.Json;

namespace Galdezo.Server.Connector.CitrixStoreFront
{
  /// <summary>
  /// Pulls the resources of a Citrix StoreFront store through Galdezo.Citrix's WebAPI; each one
  /// becomes a <see cref="Resource"/> that launches it in a browser.
  /// </summary>
  public class Provider : ConnectorPull<Provider.Config>
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Config
    {
      [JsonProperty(Required = true)]
      internal Uri url;

      [JsonProperty]
      internal Uri publicUrl;

      [JsonProperty(Required = true)]
      internal string username;

      [JsonProperty(Required = true, Transform = true)]
      internal string password;

      [JsonProperty]
      internal LaunchMethod launchMethod;

      [JsonProperty]
      internal bool needAuthSession;

      [JsonProperty]
      internal BrowserType browser;
    }

    public enum LaunchMethod
    {
      Default,
      Reseller,
      Noscript
    }

    private WebAPI api;

    internal LaunchMethod launchMethod;

    internal Config Settings { get; private set; }

    public override FeatureFlags Features => FeatureFlags.IsPull | FeatureFlags.NotifySync;

    protected override void Initialize(Config config)
    {
      Settings = config;
      launchMethod = config.launchMethod;

      var pair = config.username.Split(new[] { '\\' }, 2);
      var credentials = pair.Length == 2 ? new NetworkCredential(pair[1], config.password, pair[0]) : new NetworkCredential(pair[0], config.password);

      api = new WebAPI(config.url.ToString(), credentials);
    }

    internal byte[] LoadIcon(string iconUrl)
    {
      using (var stream = api.Icon(iconUrl))
      {
        if (stream == null) {
          return null;
        }

        using (var buffer = new MemoryStream()) {
          stream.CopyTo(buffer);
          return buffer.ToArray();
        }
      }
    }

    public override Server.Connector.Resource Get(ConnectorContext context, string id)
    {
      return List(context).Resources.FirstOrDefault(resource => resource.ID == id);
    }

    public override ResultSet List(ConnectorContext context)
    {
      var resources = new List<Server.Connector.Resource>();

      foreach (var data in api.ListResources()) {
        resources.Add(new Resource(this, data));
      }

      return new ResultSet(resources);
    }
  }

  /// <summary>
  /// The browser a launch opens; <c>none</c> leaves the choice to the agent.
  /// </summary>
  public enum BrowserType
  {
    none
  }
}
