/*
 * Wraps one Citrix StoreFront resource as a connector resource and turns it into a package whose
 * launch action opens a URL in a browser. The constructor does all the work: it picks the public
 * base URL, rewrites the shortcut URL onto it, builds the launch URL for the provider's launch
 * method, and derives a version key from that URL and the provider's session and browser settings.
 * Create then copies the resource's metadata into a package and asks the stored ResourceVersion to
 * build the launch action from the same URL.
 */
using System;
using System.Drawing;
using System.IO;
using Galdezo.Citrix;
using Galdezo.Server.Connector;

namespace Galdezo.Server.Connector.CitrixStoreFront
{
  public class Resource : Server.Connector.Resource
  {
    readonly Provider provider;
    readonly Citrix.Resource resource;
    readonly string url;
    readonly string type;

    public override String ID
    {
      get { return resource.ID; }
    }

    public override byte[] Icon
    {
      get
      {
        // With no icon URL the provider is not asked to load anything.
        if (resource.IconURL == null) {
          return null;
        }

        return provider.LoadIcon(resource.IconURL);
      }
    }

    public override String Name
    {
      get { return resource.Name; }
    }

    public override String Type
    {
      get
      {
        return type;
      }
    }

    public override Server.Connector.ResourceState State
    {
      // Every resource reports Enabled, whatever the StoreFront data says.
      get { return Server.Connector.ResourceState.Enabled; }
    }

    public Resource(Provider provider, Citrix.Resource data)
    {
      // Falls back to the internal URL when no public URL is configured.
      var publicUrl = provider.Settings.publicUrl ?? provider.Settings.url;
      var shortcutUrl = data.ShortcutURL;

      // Swaps the internal URL's path, query and fragment text for the public one inside the
      // shortcut URL; for example, an internal path "/Citrix/Store/" and a public path "/Web/"
      // turn "/Citrix/Store/x" into "/Web/x".
      if (provider.Settings.publicUrl != null) {
        shortcutUrl = shortcutUrl.Replace(provider.Settings.url.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.SafeUnescaped),
                                          provider.Settings.publicUrl.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.SafeUnescaped));
      }

      this.provider = provider;
      resource = data;

      switch (provider.launchMethod) {
        case Provider.LaunchMethod.Reseller:
          url = new Uri(publicUrl, "Resources/LaunchApp.aspx?resourcedata=" + Uri.EscapeDataString(data.ID)).GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped);
        break;
        case Provider.LaunchMethod.Noscript:
          // The shortcut's fragment is sent twice, the second copy with each "//" collapsed to
          // "/".
          url = new Uri(publicUrl, "conf/noscript.aspx?CitrixReceiver=e30%3d" + new Uri(shortcutUrl).GetComponents(UriComponents.Fragment, UriFormat.UriEscaped).ToString() + "&CitrixReceiver=e30%3d" + new Uri(shortcutUrl).GetComponents(UriComponents.Fragment, UriFormat.UriEscaped).ToString().Replace("//", "/")).ToString();
        break;
        default:
          // Adds the shortcut's path, query and fragment to the public base; when that path starts
          // with "/", it replaces the base path and keeps the public scheme and host.
          url = new Uri(publicUrl, new Uri(shortcutUrl).GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.SafeUnescaped)).ToString();
        break;
      }

      // Types that begin with "desktop", in any case, lose their first 11 characters.
      type = data.Type.StartsWith("desktop", StringComparison.OrdinalIgnoreCase) ? data.Type.Substring(11) : data.Type;

      // The key grows with the auth-session flag and the browser setting, so changing either one,
      // or the launch URL, gives a different key.
      var key = url;

      if (provider.Settings.needAuthSession) {
        key += "session";
      }

      if (provider.Settings.browser != BrowserType.none) {
        key += "-" + provider.Settings.browser;
      }
      

      Version = new ResourceVersion(provider, this, ((Connector)provider).CreateVersion(key), null, DateTime.MinValue);
    }

    public override Galdezo.Server.Connector.Package Create(ConnectorContext context, System.Collections.Generic.IEnumerable<Setting> settings)
    {
      var ret = new Galdezo.Server.Connector.Package(ID, Name, Type) {
        Icon = Icon,
        Description = resource.Description,
        DisplayName = null,
        Enabled = true,
        Offline = true,
        Web = true
      };

      // The constructor always sets Version to a ResourceVersion, which keeps this cast valid.
      ret.Version = ((ResourceVersion)Version).Create(context, url, provider, settings);

      return ret;
    }
  }
}
