using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using Galdezo.OAuth2;

/// <summary>
///   Client of a remote desktop web feed: signs in with the OAuth2 password grant for the feed's
///   scope and reads the published resources of the feed, each with its icon and connection file.
/// </summary>
internal class RemoteDesktopFeedClient
{
    /// <summary>
    ///   One published resource of the feed.
    /// </summary>
    internal class FeedResource
    {
        /// <summary>Identifier.</summary>
        internal string Id;
        /// <summary>Title.</summary>
        internal string Title;
        /// <summary>Type (RemoteApp or Desktop).</summary>
        internal string Type;
        /// <summary>Icon.</summary>
        internal byte[] Icon;
        /// <summary>Connection (.rdp) file.</summary>
        internal byte[] ConnectionFile;
        /// <summary>Folder.</summary>
        internal string Folder;
        /// <summary>Publisher (workspace) identifier.</summary>
        internal string PublisherId;
        /// <summary>Resource identifier within the publisher.</summary>
        internal string ResourceId;
        /// <summary>When the publisher last changed.</summary>
        internal DateTime? PublisherUpdated;
    }

    private readonly Uri feed;
    private readonly OAuth2Client client;
    private readonly string scope;
    private readonly string username;
    private readonly string password;

    internal RemoteDesktopFeedClient(Uri feed, OAuth2Client client, string scope, string username, string password)
    {
        this.feed = feed;
        this.client = client;
        this.scope = scope;
        this.username = username;
        this.password = password;
    }

    /// <summary>
    ///   Lists the resources of the feed.
    /// </summary>
    internal IEnumerable<FeedResource> ListResources()
    {
        var token = client.GetToken(username, password, new Dictionary<string, string> { ["scope"] = scope }).AccessToken;

        var document = new XmlDocument { XmlResolver = null };
        using (var stream = Download(feed, token))
        using (var reader = new XmlTextReader(stream) { Namespaces = false })
        {
            document.Load(reader);
        }

        var result = new List<FeedResource>();
        foreach (XmlElement publisher in document.SelectNodes("//Publisher"))
        {
            DateTime? updated = DateTime.TryParse(publisher.GetAttribute("LastUpdated"), out var value) ? value : (DateTime?)null;

            foreach (XmlElement resource in publisher.SelectNodes("Resources/Resource"))
            {
                var icon = (resource.SelectSingleNode("Icons/IconRaw[@FileType='Png']") ?? resource.SelectSingleNode("Icons/IconRaw")) as XmlElement;
                var file = resource.SelectSingleNode(".//ResourceFile[@FileExtension='.rdp']") as XmlElement;

                result.Add(new FeedResource
                {
                    Id = publisher.GetAttribute("ID") + ":" + resource.GetAttribute("ID"),
                    Title = resource.GetAttribute("Title"),
                    Type = resource.GetAttribute("Type"),
                    Icon = icon == null ? null : Read(new Uri(feed, icon.GetAttribute("FileURL")), token),
                    ConnectionFile = file == null ? Array.Empty<byte>() : Read(new Uri(feed, file.GetAttribute("URL")), token),
                    Folder = (resource.SelectSingleNode("Folders/Folder") as XmlElement)?.GetAttribute("Name"),
                    PublisherId = publisher.GetAttribute("ID"),
                    ResourceId = resource.GetAttribute("ID"),
                    PublisherUpdated = updated
                });
            }
        }

        return result;
    }

    private static Stream Download(Uri uri, string token)
    {
        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.Method = "GET";
        request.Headers["Authorization"] = "Bearer " + token;

        return ((HttpWebResponse)request.GetResponse()).GetResponseStream();
    }

    private static byte[] Read(Uri uri, string token)
    {
        using (var stream = Download(uri, token))
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
