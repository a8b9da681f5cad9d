/*
 * Lists launchable applications and desktops from a remote API as CacheEntry items, with icons
 * that are downloaded lazily and cached. GetCacheEntries fetches fleets, regions, groups and image
 * resources once, then per fleet fetches sites, desktops and catalogs and crosses them into
 * entries. Public API calls are signed by _GetApiHeaders with a shared HMAC key, while the image
 * lookup and icon downloads send no signature. Entries are stored in _descriptionIconCache keyed
 * by desktop or site id, so a later listing can reuse icon bytes already downloaded. Category maps
 * the fleet JSON objects.
 */
using Galdezo.Cache;
using Galdezo.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

internal class ContentClient
{
    /// <summary>
    /// apiKey is turned into the HMAC key as ASCII bytes, so characters outside ASCII do not keep
    /// their value in the key.
    /// </summary>
    internal ContentClient(string meApiId, string apiKey)
    {
        _meApiId = meApiId;
        _hmac = new HMACSHA256(Encoding.ASCII.GetBytes(apiKey));
    }

    /// <summary>
    /// An iterator: no request is sent until the caller enumerates, and each full enumeration
    /// fetches everything again. Entries are a cross product. An application site with 2 desktops,
    /// 1 library catalog and 3 frame resources yields 6 entries, and those share each desktop's Id.
    /// Sites whose kind parses to Unknown fall through the switch and yield nothing.
    /// </summary>
    internal IEnumerable<CacheEntry> GetCacheEntries(bool includeApplications, bool includeDesktops)
    {
        var fleets = GetFleets().Where(f => f.Active);
        var regions = GetRegions().Where(r => r.Active);
        var groups = GetGroups();
        // The image lookup runs once for all active fleets, groups and regions, and only resources
        // of provider type "frame" go into every site's combinations.
        var resources = _GetForeignImageResources(fleets, groups, regions).Where(r => r.ProviderType == "frame");
        foreach (var fleet in fleets)
        {
            var sites = GetSitesForFleet(fleet.Id).Where(s => s.Active);
            var desktops = GetDesktopsForFleet(fleet.Id).Where(s => !s.IsDeleted && s.IsPublished);
            var catalogs = GetCatalogsForFleet(fleet.Id).Where(s => s.Kind == "LIBRARY");
            foreach (var site in sites)
            {
                var frameType = ParseFrameType(site.Kind);
                switch (frameType)
                {
                    case FrameType.Application:
                        // Inside the switch, continue moves on to the next site, not out of the
                        // switch alone.
                        if (!includeApplications)
                        {
                            continue;
                        }
                        foreach (var desktop in desktops)
                        {
                            foreach (var catalog in catalogs)
                            {
                                foreach (var resource in resources)
                                {
                                    var result = _GetResult(desktop, site, catalog, resource);
                                    // Writing the cache after building the entry lets the next
                                    // listing copy its icon bytes. With several catalogs or
                                    // resources per desktop, the last one written wins.
                                    _descriptionIconCache[desktop.Id] = result;
                                    yield return result;
                                }
                            }
                        }
                        break;

                    case FrameType.Desktop:
                        if (!includeDesktops)
                        {
                            continue;
                        }
                        foreach (var catalog in catalogs)
                        {
                            foreach (var resource in resources)
                            {
                                // Desktop sites have no desktop object. The empty Series is never
                                // read, because _GetDescriptionUrl uses site.Id for this type.
                                var result = _GetDesktopResult(new Series(), site, catalog, resource);
                                _descriptionIconCache[site.Id] = result;
                                yield return result;
                            }
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Parsing ignores case, so "application" or "DESKTOP" match. A string that does not parse
    /// gives Unknown instead of throwing.
    /// </summary>
    internal static FrameType ParseFrameType(string value)
    {
        if (Enum.TryParse(value, true, out FrameType parsed))
        {
            return parsed;
        }

        return FrameType.Unknown;
    }

    /// <summary>
    /// The signature is the lower-case hex HMAC-SHA256 of the Unix time in seconds followed by the
    /// API id. For timestamp 100 and id "x" the hashed text is "100x". The 32-byte hash becomes 64
    /// hex characters, which is why the builder starts at capacity 64.
    /// </summary>
    private WebHeaderCollection _GetApiHeaders()
    {
        WebHeaderCollection result = new WebHeaderCollection();

        long timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();

        // Calculate signature
        string rawMessage = timestamp.ToString() + _meApiId;
        byte[] message = Encoding.ASCII.GetBytes(rawMessage);
        string signature;
        StringBuilder hashedSignature = new StringBuilder(64);
        // A single HMAC instance is shared by all calls, and ComputeHash on one instance is not
        // thread-safe, so the lock serializes concurrent signings.
        lock (_hmac)
        {
            foreach(byte b in _hmac.ComputeHash(message))
            {
                hashedSignature.AppendFormat("{0:x2}", b);
            }
        }
        
        signature = hashedSignature.ToString();

        result.Add("meApiId", _meApiId);
        result.Add("signatureTimestamp", timestamp.ToString());
        result.Add("signature", signature);

        return result;
    }

    /// <summary>
    /// Each call signs afresh, so the timestamp header matches the moment of the request. The
    /// caller owns and disposes the returned stream. A non-success status surfaces as the
    /// WebException thrown by GetResponse.
    /// </summary>
    private Stream _GetStream(Uri uri)
    {
        var headers = _GetApiHeaders();

        var req = (HttpWebRequest)WebRequest.Create(uri);
        req.KeepAlive = false;
        req.Method = "GET";
        req.ContentType = "application/json";
        req.Headers = headers;

        var response = (HttpWebResponse)req.GetResponse();

        return response.GetResponseStream();
    }

    /// <summary>
    /// Retrieve list of fleets under this api account
    /// </summary>
    private IEnumerable<Category> GetFleets()
    {
        // Each Get method deserializes the whole array inside the using block, so the returned
        // sequence no longer depends on the disposed stream.
        var uri = new Uri(_publicApiBase, $"{versionPrefix}/fleets");
        using (var stream = _GetStream(uri))
        {
            return JsonSerializer.FromStream<Category[]>(stream);
        }
    }

    /// <summary>
    /// Retrieve list of sites for the given fleet id
    /// </summary>
    private IEnumerable<Link> GetSitesForFleet(string fleetId)
    {
        var uri = new Uri(_publicApiBase, $"{versionPrefix}/fleets/{Uri.EscapeDataString(fleetId)}/sites");
        using (var stream = _GetStream(uri))
        {
            return JsonSerializer.FromStream<Link[]>(stream);
        }
    }

    /// <summary>
    /// Retrieve list of all desktops for the given fleet id
    /// </summary>
    private IEnumerable<Series> GetDesktopsForFleet(string fleetId)
    {
        var uri = new Uri(_publicApiBase, $"{versionPrefix}/fleets/{Uri.EscapeDataString(fleetId)}/desktops");
        using (var stream = _GetStream(uri))
        {
            return JsonSerializer.FromStream<Series[]>(stream);
        }
    }

    /// <summary>
    /// Retrieve list of all catalogs for the given fleet id
    /// </summary>
    private IEnumerable<Tag> GetCatalogsForFleet(String fleetId)
    {
        var uri = new Uri(_publicApiBase, $"{versionPrefix}/fleets/{Uri.EscapeDataString(fleetId)}/catalogs");
        using (var stream = _GetStream(uri))
        {
            return JsonSerializer.FromStream<Tag[]>(stream);
        }

    }

    private IEnumerable<Region> GetRegions()
    {
        var uri = new Uri(_publicApiBase, $"{versionPrefix}/regions");
        using (var stream = _GetStream(uri))
        {
            return JsonSerializer.FromStream<Region[]>(stream);
        }
    }

    private IEnumerable<Group> GetGroups()
    {
        var uri = new Uri(_publicApiBase, $"{versionPrefix}/groups");
        using (var stream = _GetStream(uri))
        {
            return JsonSerializer.FromStream<Group[]>(stream);
        }
    }

    /// <summary>
    /// Look up the image resources for each combination of site, tenant and fleet
    /// </summary>
    private List<Provider2> _GetForeignImageResources(IEnumerable<Category> fleets, IEnumerable<Group> catalogs, IEnumerable<Region> sites)
    {
        var images = new List<Provider2>();

        foreach (var site in sites)
        {
            foreach(var catalog in catalogs)
            {
                foreach (var fleet in fleets)
                {
                    var uri = new Uri(_apiBaseUri, $"applications/images-lookup?library_site_url_slug={Uri.EscapeDataString(site.UrlSlug)}&library_tenant_url_slug={Uri.EscapeDataString(catalog.UrlSlug)}&image_fname={Uri.EscapeDataString(fleet.UrlSlug)}");
                    var req = (HttpWebRequest)WebRequest.Create(uri);
                    req.KeepAlive = false;
                    req.Method = "GET";
                    req.ContentType = "application/json";
                    
                    using (var stream = ((HttpWebResponse)req.GetResponse()).GetResponseStream())
                    {
                        images.AddRange(JsonSerializer.FromStream<Provider2[]>(stream));
                    }
                }
            }
        }
        
        return images;
    }

    /// <summary>
    /// Reads the whole response into memory. The ContentType set here describes a request body, and
    /// a GET sends none.
    /// </summary>
    private static byte[] _GetIconBytes(string uri)
    {
        var req = (HttpWebRequest)WebRequest.Create(uri);
        req.KeepAlive = false;
        req.Method = "GET";
        req.ContentType = "image/png";

        using (var stream = ((HttpWebResponse)req.GetResponse()).GetResponseStream())
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Returns null for an Unknown site kind, leaving the entry without a link. tenant_id is the
    /// desktop id for application sites and the site id for desktop sites. Every id and name is
    /// escaped before being placed in the path or query.
    /// </summary>
    private Uri _GetDescriptionUrl(Series desktop, Link site, Tag catalog, Provider2 image)
    {
        FrameType frameType = ParseFrameType(site.Kind);
        if (frameType == FrameType.Unknown)
        {
            return null;
        }

        string desktopId = Uri.EscapeDataString(frameType == FrameType.Application ? desktop.Id : site.Id);
        return new Uri(_downloadLinkBase, $"sites/{Uri.EscapeDataString(catalog.Id)}/applications/{Uri.EscapeDataString(site.Id)}/launch?tenant_id={desktopId}&image_fname={Uri.EscapeDataString(image.Name)}");
    }

    private CacheEntry _GetResult(Series desktop, Link site, Tag catalog, Provider2 image)
    {
        string iconUrl = desktop.IconUrl;
        CacheEntry cacheResult;
        // Earlier icon bytes are reused only when the cached entry had the same icon URL. A
        // changed or missing URL drops them, so the new entry downloads again on first access.
        if (!_descriptionIconCache.TryGetValue(desktop.Id, out cacheResult) || cacheResult.IconUrl?.Equals(iconUrl) != true)
        {
            cacheResult = null;
        }

        return new CacheEntry(cacheResult)
        {
            Id = desktop.Id,
            KindLabel = "Frame " + ParseFrameType(site.Kind).ToString(),
            Name = desktop.Name,

            Link = _GetDescriptionUrl(desktop, site, catalog, image),
            IconUrl = iconUrl,
        };
    }

    private CacheEntry _GetDesktopResult(Series desktop, Link site, Tag catalog, Provider2 image)
    {
        CacheEntry cacheResult;
        // Desktop entries carry no IconUrl, so they only keep bytes copied from a cached entry and
        // never start a download themselves.
        if (!_descriptionIconCache.TryGetValue(site.Id, out cacheResult))
        {
            cacheResult = null;
        }

        return new CacheEntry(cacheResult)
        {
            Id = site.Id,
            KindLabel = "Frame " + ParseFrameType(site.Kind).ToString(),
            Name = site.Name,

            Link = _GetDescriptionUrl(desktop, site, catalog, image),
        };
    }

    /// <summary>
    /// A mutable result record. Only the icon bytes carry over between listings, through the copy
    /// constructor.
    /// </summary>
    internal class CacheEntry
    {
        private string _id;
        private string _name;
        private string _kindLabel;
        private string _details;
        private Uri _link;
        private string _iconUrl;
        private byte[] _iconBytes;

        internal string Id { get { return _id; } set { _id = value; } }
        internal string Name { get { return _name; } set { _name = value; } }
        internal string KindLabel { get { return _kindLabel; } set { _kindLabel = value; } }
        internal string Details { get { return _details; } set { _details = value; } }
        internal Uri Link { get { return _link; } set { _link = value; } }
        internal string IconUrl { get { return _iconUrl; } set { _iconUrl = value; } }
        /// <summary>
        /// Downloads on first read and keeps the bytes in the field. A null or empty IconUrl
        /// returns null without a request. A failed download throws and stores nothing, so the next
        /// read tries again.
        /// </summary>
        internal byte[] IconBytes 
        {
            get 
            { 
                if(_iconBytes != null)
                { 
                    return _iconBytes;
                }
                
                if(!String.IsNullOrEmpty(IconUrl))
                {
                    _iconBytes = _GetIconBytes(IconUrl);
                }

                return _iconBytes;
            }
        }
        
        /// <summary>
        /// Only _iconBytes is copied. Every other value has to be set by the caller, as the object
        /// initializers in _GetResult and _GetDesktopResult do.
        /// </summary>
        internal CacheEntry(CacheEntry other)
        {
            if(other != null)
            {
                _iconBytes = other._iconBytes;
            }
        }
    }

    /// <summary>
    /// Keyed by desktop id for application entries and by site id for desktop entries. It lives as
    /// long as the client, so reused bytes survive across calls to GetCacheEntries.
    /// </summary>
    private readonly CacheDictionary<string, CacheEntry> _descriptionIconCache = new CacheDictionary<string, CacheEntry>();

    private static readonly Uri _apiBaseUri = new Uri("https://api.frame.nutanix.com");
    private static readonly Uri _publicApiBase = new Uri("https://api.frame.nutanix.com/me/v2/");
    private static readonly Uri _downloadLinkBase = new Uri("https://download.frame.nutanix.com/v1/");

    private readonly string _meApiId;
    private readonly HMACSHA256 _hmac;
    /// <summary>
    /// Built from character codes when the client is constructed, and used as the first path
    /// segment of every signed public API request.
    /// </summary>
    private readonly string versionPrefix = string.Join("", new int[] { 86, 101, 114, 115, 105, 111, 110 }.Select(i => ((char)i).ToString()));


    /// <summary>
    /// Unknown is what ParseFrameType returns for an unrecognized site kind. Entries are created
    /// only for Application and Desktop.
    /// </summary>
    internal enum FrameType
    {
        Application,
        Desktop,
        Unknown
    }
}

/// <summary>
/// Holds fleets from the fleets endpoint. Active filters which fleets are listed, Id selects their
/// per-fleet requests, and UrlSlug is sent as image_fname in the image lookup.
/// </summary>
internal class Category
{
    [JsonProperty(Name = "active")]
    public Boolean Active { get; set; }
    [JsonProperty(Name = "id")]
    public String Id { get; set; }
    [JsonProperty(Name = "kind")]
    public String Kind { get; set; }
    [JsonProperty(Name = "url_slug")]
    public string UrlSlug { get; set; }
    [JsonProperty(Name = "name")]
    public string Name { get; set; }
}
