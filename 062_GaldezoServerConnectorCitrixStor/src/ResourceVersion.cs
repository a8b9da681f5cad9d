/*
 * Holds a resource version's identity and builds the package version for it: one sequential launch
 * action set, run every time, with one device-side browser action. The action's settings carry the
 * launch URL and, only when the provider is set up for them, the auth-session flag and the
 * browser. These are the same settings that Resource adds to its version key.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Server.Connector.CitrixStoreFront
{
  public class ResourceVersion : Server.Connector.ResourceVersion
  {
    internal static readonly string CONNECTOR_ID;

    readonly Resource resource;
    readonly Provider provider;
    readonly string id;
    readonly string name;
    readonly DateTime? created;

    public override String ID
    {
      get { return id; }
    }

    public override String ConnectorId
    {
      get { return CONNECTOR_ID; }
    }

    public override String Name
    {
      get { return name; }
    }

    public override DateTime? Created
    {
      get { return created; }
    }

    public ResourceVersion(Provider provider, Resource resource, string id, string name, DateTime? created) {
      this.provider = provider;
      this.resource = resource;
      this.id = id;
      this.name = name;
      this.created = created;
    }

    /// <summary>
    /// Reads settings from the provider argument, not the stored field; the settings parameter is
    /// not read here.
    /// </summary>
    internal PackageVersion Create(ConnectorContext context, string url, Provider provider, IEnumerable<Setting> settings)
    {
      // Create version and return it
      var ret = new PackageVersion(ID, CONNECTOR_ID);

      // Define action and fill with settings
      var actionSet = new ActionSet("Launch") {
        Frequency = ActionSetFrequency.Always,
        Enabled = true,
        Process = ActionSetProcess.Sequential,
        Type = ActionSetType.Launch,
      };
      // The set is added before its action is filled in, and the action added later is still part
      // of the set the package version holds.
      ret.ActionSets.Add(actionSet);

      // The keys appear only when their setting is active, so a consumer must treat a missing
      // "authsession" as false and a missing "browser" as the default browser.
      var actionData = new Dictionary<string, object> { { "url", url } };
      if (provider.Settings.needAuthSession) {
        actionData["authsession"] = true;
      }
      if (provider.Settings.browser != BrowserType.none) {
        actionData["browser"] = provider.Settings.browser;
      }

      actionSet.Actions.Add(new Server.Connector.Action("Launch", "browser", "Launch Browser") {
        Enabled = true,
        IgnoreError = false,
        Context = ActionContext.Device,
        Settings = actionData,
      });

      return ret;
    }
  }
}
