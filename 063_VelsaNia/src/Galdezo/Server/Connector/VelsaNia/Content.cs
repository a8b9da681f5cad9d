/*
 * Wraps one downloadable content item for a connector and opens its data as a stream. The item is
 * built either from a setup-store content record or from an entity attribute. OpenStream first
 * tries the item's own absolute URL, then falls back to a path under the provider's store URI
 * built from the content id. It returns null when both attempts fail.
 */
using System;
using System.IO;
using Galdezo.API.SetupStore.V2.Types;
using Galdezo.Logger;
using Provider = Galdezo.Server.Connector.VelsaNia.Provider;

namespace Galdezo.Server.Connector.VelsaNia
{
  public class Content : Galdezo.Server.Connector.Content
  {

    private readonly Provider provider;
    private readonly Guid contentId;
    private readonly Uri url;

    /// <summary>
    /// If the record's URL is missing or not absolute, url stays null and OpenStream goes straight
    /// to the store fallback.
    /// </summary>
    public Content(Provider provider, Galdezo.API.SetupStore.V2.Types.Content content)
    {
      this.provider = provider;
      contentId = content.contentId;
      Filename = content.filename;
      Size = content.size;
      Hash = content.hash;
      if (content.url != null && Uri.TryCreate(content.url, UriKind.Absolute, out Uri contentUri))
      {
        url = contentUri;
      }
    }

    /// <summary>
    /// attribute.link must hold a value, or .Value throws. The hash is read from entity, while
    /// size, filename and URL are read from data. Keys that are absent or null leave their
    /// properties at default values.
    /// </summary>
    public Content(Provider provider, EntityAttribute attribute)
    {
      this.provider = provider;
      contentId = attribute.link.Value;

      if (attribute.entity != null && attribute.entity.TryGetValue(StringLookup.dh("", 62777), out object hash))
      {
        if (hash != null)
        {
          Hash = hash.ToString();
        }
      }
      if (attribute.data != null && attribute.data.TryGetValue(StringLookup.dh("", 60306), out object size))
      {
        if (size != null)
        {
          // Convert.ToInt64 throws on a value it cannot convert, so a malformed size makes
          // construction fail.
          Size = Convert.ToInt64(size);
        }
      }
      if (attribute.data != null && attribute.data.TryGetValue(StringLookup.dh("", 59801), out object filename))
      {
        if (filename != null)
        {
          Filename = filename.ToString();
        }
      }
      // Only a string value is accepted; a URL that is not absolute is ignored.
      if (attribute.data != null && attribute.data.TryGetValue(StringLookup.dh("", 58644), out object mediaUrl) && mediaUrl is string)
      {
        if (mediaUrl != null && Uri.TryCreate(mediaUrl.ToString(), UriKind.Absolute, out Uri uri))
        {
          url = uri;
        }
      }
    }

    internal Stream OpenStream()
    {
      try
      {
        if (url != null)
          return provider.OpenDownloadStream(url, false);
      }
      catch (Exception ex)
      {
        // This failure is logged only at Debug because the fallback attempt follows. Disposing the
        // WebException's response releases its connection.
        LogManager.Write(LogLevel.Debug, StringLookup.dh("", 61372), ex);

        if (ex is System.Net.WebException webException)
          webException.Response?.Dispose();
      }
      try
      {
        // The second argument differs from the direct attempt. The content id is appended to the
        // prefix and resolved against StoreUri.
        return provider.OpenDownloadStream(new Uri(provider.StoreUri, StringLookup.dh("", 62780) + contentId.ToString()), true);
      }
      catch (Exception ex)
      {
        LogManager.Write(LogLevel.Error, StringLookup.dh("", 61372), ex);

        if (ex is System.Net.WebException webException)
          webException.Response?.Dispose();
      }
      // Reached only when both attempts have thrown or url was null and the fallback threw, so
      // callers must handle null.
      return null;
    }

    public override Stream GetStream(ConnectorContext context)
    {
      return OpenStream();
    }
  }
}
