/*
 * Queries the store's web endpoints for app searches and app details, and turns the JSON payload
 * types into AppSearchResult and AppDetailed objects cached per instance by product id. Every
 * network call goes through the static SendRequest, which blocks on one shared HttpClient and
 * converts the response into the requested type. Icon bytes go through a static cache provider
 * shared by all instances, filled on demand by FetchImage. GetSearchResult only finds entries that
 * an enumeration of SearchApps has already stored.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Server.Connector.MicrosoftStore;
using Galdezo.Server.Connector.MicrosoftStore.Api;

internal sealed class StoreClient
{
    /// <summary>
    /// Base address; relative paths for detail, search and NextUri pages are resolved against it.
    /// </summary>
    private static readonly Uri fretail_uri = new Uri("https://storeedgefd.dsx.mp.microsoft.com/v8.0/");

    private readonly string farchitecture;
    private readonly string fchannel;
    /// <summary>
    /// Stored as passed in, so later changes to the caller's list affect the locale parameter of
    /// later requests.
    /// </summary>
    private readonly System.Collections.Generic.List<string> flang;
    /// <summary>
    /// Sent as the pkgFamilyName query parameter of searches.
    /// </summary>
    private readonly string fwu_category_id;

    /// <summary>
    /// Static, so connections and default headers are shared by every StoreClient instance.
    /// </summary>
    private static readonly HttpClient fhttp_client;
    private static readonly HttpClientHandler fhandler;

    /// <summary>
    /// Per-instance caches keyed by product id, written by GetAppDetail and SearchApps.
    /// </summary>
    private readonly CacheDictionary<string, AppDetailed> fapp_detailed_cache = new();
    private readonly CacheDictionary<string, AppSearchResult> fapp_search_result_cache = new();

    private static readonly JsonObjectContract fjson_contract;

    /// <summary>
    /// Static, so icons fetched by any instance are reused by all.
    /// </summary>
    private static readonly CacheProvider<string, byte[]> ficon_cache_provider;

    static StoreClient()
    {
        // Redirects are followed, and gzip or deflate bodies are decompressed before any reader
        // sees them.
        fhandler = new HttpClientHandler()
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        
        // Dates in JSON request bodies and responses are written and read as ticks.
        fjson_contract = new JsonObjectContract()
        {
            DateTimeFormat = DateTimeFormat.Ticks
        };

        // FetchImage is the loader the provider calls when a URL is missing or stale.
        ficon_cache_provider = new CacheProvider<string, byte[]>(null, FetchImage, 300000, 300);
        
        fhttp_client = new HttpClient(fhandler);
        // The header carries the major, minor and build numbers of AppVersion.
        var userAgent = string.Format("{0}/{1} {2}", AppVersion.Major, AppVersion.Minor, AppVersion.Build, AppVersion.Revision);
        fhttp_client.DefaultRequestHeaders.Add("User-Agent", userAgent);
        // Applies when SendRequest is given no positive timeout of its own.
        fhttp_client.Timeout = TimeSpan.FromMinutes(10);
    }

    internal StoreClient(string architecture, string channel, System.Collections.Generic.List<string> languages, string id)
    {
        farchitecture = architecture;
        fchannel = channel;
        flang = languages;
        fwu_category_id = id;
    }
    
    /// <summary>
    /// Matches the loader shape CacheProvider expects; only the URL is used and the cached value
    /// argument is ignored.
    /// </summary>
    private static byte[] FetchImage(string _, byte[] __)
    {
        return Fetch(_);
    }
    
    /// <summary>
    /// Blank or null URLs return null without touching the cache; otherwise the bytes come from the
    /// shared icon cache, fetched if needed.
    /// </summary>
    internal byte[] GetCachedBytes(string url)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            return ficon_cache_provider.GetOrAdd(url, CacheBehavior.Valid);
        }

        return null;
    }
    
    /// <summary>
    /// Warms the icon cache and discards the bytes.
    /// </summary>
    internal void Prefetch(string url)
    {
        GetCachedBytes(url);
    }
    
    private static byte[] Fetch(string data)
    {
        // GET with a 10-second cancellation, returned as a byte array.
        return SendRequest<byte[]>(data, null, 10000);
    }

    /// <summary>
    /// Any failure, including a non-success status, becomes null instead of an exception. A
    /// non-null stream belongs to the caller, and disposing it releases the HTTP response.
    /// </summary>
    internal static System.IO.Stream DownloadStream(string data)
    {
        try
        {
            return SendRequest<System.IO.Stream>(data, null, 10000);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// The type argument decides how the body is returned: the raw HttpResponseMessage, a stream, a
    /// byte array, a string, or otherwise a JSON-deserialized object.
    /// </summary>
    internal static T SendRequest<T>(string url, object data = null, int ctimeoutms = -1) where T : class
    {
        // Passing data turns the request into a POST; without data it is a GET.
        using var request = new HttpRequestMessage(data is null ? HttpMethod.Get : HttpMethod.Post, url);
        HttpResponseMessage response = null;

        try
        {
            // Streams and ready-made HttpContent are sent as they are; any other object is
            // serialized to JSON bytes with the shared contract.
            if (data is not null)
            {
                var memory_stream = data as System.IO.Stream;

                if (memory_stream is not null)
                {
                    request.Content = new StreamContent(memory_stream);
                }
                else if (data is HttpContent content)
                {
                    request.Content = content;
                }
                else
                {
                    request.Content = new ByteArrayContent(JsonSerializer.ToBytes(data, fjson_contract));
                }
            }

            try
            {
                // A positive timeout cancels this call after that many milliseconds; otherwise
                // only the client's 10-minute timeout applies.
                if (ctimeoutms > 0)
                {
                    using var cancellation_token_source = new CancellationTokenSource(ctimeoutms);
                    // ResponseHeadersRead returns once headers arrive, so the body is still unread
                    // and the response must stay alive until it is consumed below.
                    response = fhttp_client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation_token_source.Token).GetAwaiter().GetResult();
                }
                else
                {
                    response = fhttp_client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                }
            }
            finally
            {
                // The request content, including a stream passed in as data, is disposed once the
                // send finishes, whether it succeeded or threw.
                request.Content?.Dispose();
            }

            // 304 Not Modified counts as success and is treated below as an empty body.
            if ((!response.IsSuccessStatusCode) && (response.StatusCode != HttpStatusCode.NotModified))
            {
                throw new HttpRequestException(response.StatusCode.ToString() + ": " + (response.ReasonPhrase ?? "(Null)"));
            }

            if (typeof(T) == typeof(HttpResponseMessage))
            {
                // The caller receives the live response and must dispose it.
                return response as T;
            }
            else if (typeof(T) == typeof(System.IO.Stream))
            {
                // 304, 204 or an explicit Content-Length of 0 means no body; a missing length is
                // not treated as empty.
                if (((response.StatusCode == HttpStatusCode.NotModified) || (response.StatusCode == HttpStatusCode.NoContent)) || (response.Content.Headers?.ContentLength ?? -1) == 0)
                {
                    response.Dispose();
                    return System.IO.Stream.Null as T;
                }

                // The wrapper reports the header length and disposes the response when the caller
                // disposes the stream.
                return new OverridableStream(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult(), true)
                {
                    OverrideLength = response.Content.Headers.ContentLength,
                    OnDisposed = _ =>
                    {
                        response?.Dispose();
                    }
                } as T;
            }
            else if (typeof(T) == typeof(byte[]))
            {
                if (((response.StatusCode == HttpStatusCode.NotModified) || (response.StatusCode == HttpStatusCode.NoContent)) || (response.Content.Headers?.ContentLength ?? -1) == 0)
                {
                    response.Dispose();
                    return Array.Empty<byte>() as T;
                }

                // With a known length the body is copied straight into an array of exactly that
                // size; otherwise it grows in a MemoryStream and is copied out.
                if ((response.Content.Headers?.ContentLength ?? 0) > 0)
                {
                    var array = new byte[response.Content.Headers.ContentLength.Value];

                    using (var memory_stream = new System.IO.MemoryStream(array))
                    {
                        response.Content.ReadAsStreamAsync().GetAwaiter().GetResult().CopyTo(memory_stream);
                    }

                    return array as T;
                }
                else
                {
                    using var memory_stream = new System.IO.MemoryStream();
                    response.Content.ReadAsStreamAsync().GetAwaiter().GetResult().CopyTo(memory_stream);

                    return memory_stream.ToArray() as T;
                }
            }
            else if (typeof(T) == typeof(string))
            {
                if (((response.StatusCode == HttpStatusCode.NotModified) || (response.StatusCode == HttpStatusCode.NoContent)) || (response.Content.Headers?.ContentLength ?? -1) == 0)
                {
                    response.Dispose();
                    return string.Empty as T;
                }

                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult() as T;
            }

            using (response)
            {
                // Any other type is read as JSON from the body stream, and the response is
                // disposed afterwards.
                return JsonSerializer.FromStream<T>(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult(), fjson_contract);
            }
        }
        catch (Exception ex)
        {
            // Logs the method and URL, then rethrows so callers still see the failure.
            LogManager.Write(LogLevel.Error, string.Format("Unhandled error while fetching connector data from {0} {1}.", request.Method, url), ex);
            throw;
        }
    }

    /// <summary>
    /// Returns the first Icon image's URL. Without one, it picks the Logo whose height to width
    /// ratio is closest to 1, and returns null if neither type appears. The images sequence itself
    /// must not be null. Example: a 300x150 logo (ratio 0.5) then a 100x100 logo (ratio 1.0) gives
    /// the second, since |1.0-1| &lt; |0.5-1|.
    /// </summary>
    private static string ResolveImage(System.Collections.Generic.IEnumerable<ImageResponse> images)
    {
        string url = null;
        var logo_size_diff = 0.0f;

        foreach (var image in images)
        {
            if (image is not null)
            {
                if ((image.ImageType?.Equals("Icon", StringComparison.OrdinalIgnoreCase) == true))
                {
                    url = image.Url;
                    // An icon ends the search at once, even if logos were already chosen.
                    break;
                }
                else if ((image.ImageType?.Equals("Logo", StringComparison.OrdinalIgnoreCase) == true))
                {
                    if (url is null)
                    {
                        url = image.Url;

                        // A first logo with missing size keeps a ratio of 0, so any later sized
                        // logo with a ratio between 0 and 2 replaces it.
                        if ((image.Height > 0) && (image.Width > 0))
                        {
                            logo_size_diff = ((float)image.Height / (float)image.Width);
                        }
                    }
                    else if ((image.Height > 0) && (image.Width > 0))
                    {
                        var current_ratio = ((float)image.Height / (float)image.Width);

                        if (Math.Abs(current_ratio - 1.0f) < Math.Abs(logo_size_diff - 1.0f))
                        {
                            url = image.Url;
                            logo_size_diff = current_ratio;
                        }
                    }
                }
            }
        }

        return url;
    }

    private AppSearchResult CreateAppSearchResult(int rank, SearchResultResponse result)
    {
        var entry = new AppSearchResult()
        {
            Id = result.ProductId,
            SearchRank = rank,
            Name = result.Title,
            IconUrl = ResolveImage(result.Images)
        };

        // Content ids are joined with no separator, so ["a","b"] becomes "ab"; none gives an empty
        // string.
        entry.VersionId = result.ContentIds?.Length > 0 ? string.Join("", result.ContentIds) : string.Empty;
        entry.TypeTag = result.TypeTag;
        entry.Publisher = result.PublisherName;
        entry.AverageRating = result.AverageRating;
        entry.RatingsCount = result.RatingsCount;

        return entry;
    }

    /// <summary>
    /// Returns null for any id not yet produced by a SearchApps enumeration on this instance.
    /// </summary>
    internal AppSearchResult GetSearchResult(string id)
    {
        if (!fapp_search_result_cache.TryGetValue(id, out var value))
        {
            return null;
        }

        return value;
    }

    internal AppDetailed GetAppDetail(string id)
    {
        if (fapp_detailed_cache.TryGetValue(id, out var value))
        {
            return value;
        }

        // The market is fixed to US; the channel goes in as clientId, the architecture as
        // deviceFamily, and the languages are comma-joined as locale.
        var response = SendRequest<DetailResponse>(new Uri(fretail_uri, "fe3cr/web?id=" + Uri.EscapeDataString(id) + "&market=" + Uri.EscapeDataString("US") + "&clientId=" + Uri.EscapeDataString(fchannel) + "&deviceFamily=" + Uri.EscapeDataString(farchitecture) + "&locale=" + Uri.EscapeDataString(string.Join(",", flang))).ToString());
        // A missing payload returns null without caching, so the next call for this id asks the
        // server again.
        if ((response is null) || (response.Payload is null))
        {
            return null;
        }

        // Installer must be present, since its Type is read without a null check; fulfillment data
        // comes only from the first SKU and is parsed from its JSON string.
        var app_detailed = new AppDetailed()
        {
            Id = id,
            Name = response.Payload.Title,
            VersionId = response.Payload.ContentIds?.Length > 0 ? string.Join("", response.Payload.ContentIds) : string.Empty,
            Type = response.Payload.Installer.Type,
            Description = response.Payload.Description,
            FulfillmentData = (response.Payload.Skus?.Length > 0) && !string.IsNullOrWhiteSpace(response.Payload.Skus[0].FulfillmentData) ? JsonSerializer.FromString<FulfillmentData>(response.Payload.Skus[0].FulfillmentData, null) : null,
            AppWebsiteUrl = response.Payload.AppWebsiteUrl,
            Images = response.Payload.Images,
            PackageFamilyName = response.Payload.PackageFamilyNames?.Length > 0 ? response.Payload.PackageFamilyNames[0] : string.Empty,
            IconUrl = ResolveImage(response.Payload.Images),
            Publisher = response.Payload.PublisherName,
            AverageRating = response.Payload.AverageRating,
            RatingsCount = response.Payload.RatingCount
        };

        fapp_detailed_cache[id] = value = app_detailed;

        return value;
    }

    /// <summary>
    /// Lazy iterator: no request is sent until enumeration starts, and each page costs one request
    /// as the caller reads on. Search terms are joined with spaces into a single query.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<AppSearchResult> SearchApps(System.Collections.Generic.IEnumerable<string> search_terms)
    {
        var url = new Uri(fretail_uri, "fe3cr/webSearch?market=" + Uri.EscapeDataString("US") + "&clientId=" + Uri.EscapeDataString(fchannel) + "&deviceFamily=" + Uri.EscapeDataString(farchitecture) + "&Query=" + Uri.EscapeDataString(string.Join(" ", search_terms))
            + "&pkgFamilyName=" + Uri.EscapeDataString(fwu_category_id) + "&locale=" + Uri.EscapeDataString(string.Join(",", flang)));
        // The rank runs from 1 across highlighted hits, ordinary hits and all pages, and skipped
        // entries use no rank. Example: highlighted [A, B msixbundle] and ordinary [C] give A rank
        // 1 and C rank 2.
        var rank = 1;

        while (url is not null)
        {
            var response = SendRequest<SearchResponse>(url.ToString());
            // Both result arrays and each hit's Installer must be present, since they are read
            // without null checks.
            var results = response.Payload.HighlightedResults;

            for (int i = 0; i < results.Length; i++)
            {
                var app = results[i];

                // The comparison is ordinal and case-sensitive.
                if (string.Equals(app.Installer.Type, "msixbundle"))
                {
                    continue;
                }

                // The entry is cached before it is yielded, so GetSearchResult finds it even if
                // the caller stops enumerating here.
                yield return fapp_search_result_cache[app.ProductId] = CreateAppSearchResult(rank++, app);
            }

            var search_results = response.Payload.SearchResults;
            for (int i = 0; i < search_results.Length; i++)
            {
                var app = search_results[i];

                if (string.Equals(app.Installer.Type, "msixbundle"))
                {
                    continue;
                }

                yield return fapp_search_result_cache[app.ProductId] = CreateAppSearchResult(rank++, app);
            }

            // A null or empty NextUri ends the loop; otherwise it is resolved against the base
            // address for the next page.
            url = string.IsNullOrEmpty(response.Payload.NextUri) ? null : new Uri(fretail_uri, response.Payload.NextUri);
        }
    }
}
