/*
 * Routes API calls for a zone URI to one of that zone's HTTP endpoints. A static cache maps each
 * URI to a ServerZone, and ClusterFetchCallback builds that zone's endpoint list from DNS or from
 * the URI itself, according to Session.LoadBalancing. Network address changes expire the cache.
 * OpenStream and Download try the endpoints in order and make one fallback pass only when every
 * endpoint was blocked. SendAndParse serializes a body, calls OpenStream and turns a reply fault
 * into FaultException. Each zone also holds the cookies that store the session ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Galdezo.API.Server.V2;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Logger;

internal class ServerZone
{
    /// <summary>
    /// JSON settings used both to write request bodies and to parse replies.
    /// </summary>
    private static readonly JsonObjectContract JsonObject;
    /// <summary>
    /// Keyed by zone URI; ClusterFetchCallback produces the entries.
    /// </summary>
    private static readonly CacheProvider<string, ServerZone> ClusterCache;

    /// <summary>
    /// Tried in list order. The DNS path replaces the whole list rather than editing it, so a loop
    /// already enumerating the old list is unaffected.
    /// </summary>
    internal List<HttpTransport> Endpoints = new List<HttpTransport>();

    private CookieCollection _cookies = new CookieCollection();

    internal ServerZone()
    {
    }

    /// <summary>
    /// The setter merges into the existing collection instead of replacing it, and an empty
    /// collection is ignored.
    /// </summary>
    internal CookieCollection Cookies
    {
        get
        {
            lock (_cookies)
            {
                return _cookies;
            }
        }
        set
        {
            if (value.Count == 0)
                return;

            lock (_cookies)
            {
                _cookies.Add(value);
            }
        }
    }

    /// <summary>
    /// Runs once before first use. The cache gets a 5-minute timeout and a 30-minute refresh, both
    /// in milliseconds, and an 8-hour clean interval in seconds.
    /// </summary>
    static ServerZone()
    {
        // Setup JSON options
        JsonObject = new JsonObjectContract {
            DictionaryFormat = DictionaryFormat.Array,
            MemberSerialization = MemberSerialization.OptOut,
            NameConversion = JsonNameConverter.StrictCamelBack,
            DateTimeFormat = DateTimeFormat.Iso8601
        };

        // Setup caching
        ClusterCache = new CacheProvider<string, ServerZone>(
            null, ClusterFetchCallback,
            timeout: (int)TimeSpan.FromMinutes(5).TotalMilliseconds,
            cleaninterval: (int)TimeSpan.FromHours(8).TotalSeconds,
            refreshIntervalInMs: (int)TimeSpan.FromMinutes(30).TotalMilliseconds);

        // Any local address change expires cached zones so that DNS is consulted again.
        NetworkChange.NetworkAddressChanged += NetworkAddressChanged;

        // Enable TLS 1.1/1.2/1.3
        try
        {
            // OR-ing keeps protocols that are already enabled. If the runtime rejects the combined
            // value with NotSupportedException, only TLS 1.1 and 1.2 are tried, and if that also
            // fails the setting stays unchanged.
            ServicePointManager.SecurityProtocol
                |= (SecurityProtocolType)(0
                    | 0x3000 /* TLS 1.3 */
                    | 0xc00 /* TLS 1.2 */
                    | 0x300 /* TLS 1.1 */
                    );
        }
        catch (NotSupportedException)
        {
            // Not available to target framework
            try
            {
                ServicePointManager.SecurityProtocol
                    |= SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
            }
        }
    }

    /// <summary>
    /// Builds or refreshes the zone for uri. client, when not null, is treated as the zone already
    /// known for that URI, and returning it keeps its old endpoints. A malformed URI or any other
    /// unexpected error is logged and rethrown.
    /// </summary>
    private static ServerZone ClusterFetchCallback(string uri, ServerZone client)
    {
        try
        {
            var uriInfo = new Uri(uri);

            // The mode in force when the fetch runs decides how endpoints are found.
            switch (Session.LoadBalancing)
            {
                case LoadBalanceMode.DNS:
                    {
                        var instances = new List<HttpTransport>();

                        LogManager.Write(LogLevel.Debug, $"Checking DNS for instances of {{0}}", uri);

                        IPAddress[] hosts;

                        try
                        {
                            // If the lookup fails, the old zone is kept when there is one;
                            // otherwise the zone is unavailable.
                            hosts = Dns.GetHostAddresses(uriInfo.DnsSafeHost);
                        }
                        catch (System.Net.Sockets.SocketException ex)
                        {
                            LogManager.Write(LogLevel.Error, $"Unable to retrieve addresses for {{0}} with error \"{{1}}\"", uriInfo, ex.ToString());

                            if (client != null)
                            {
                                LogManager.Write(LogLevel.Warning, $"Re-using existing instance connection information");
                                return client;
                            }
                            else
                            {
                                LogManager.Write(LogLevel.Error, $"No other instances to reuse connection information from");
                                throw new FaultException(FaultCode.ZoneUnavailable);
                            }
                        }

                        foreach (var host in hosts)
                        {
                            if (host.ToString() == "0.0.0.0" || host.ToString() == "::")
                                continue;

                            // Swaps the host name for the resolved address while keeping scheme,
                            // port and path; query and fragment are dropped. IPv6 addresses are
                            // bracketed so their colons aren't read as the port separator, and an
                            // omitted port comes out as the scheme default, e.g. 443 for https.
                            var instanceUri = new Uri(uriInfo.Scheme
                                + Uri.SchemeDelimiter
                                + (host.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                                    ? "[" + host.ToString() + "]"
                                    : host.ToString())
                                + ":"
                                + uriInfo.Port.ToString()
                                + uriInfo.AbsolutePath);

                            // A matching endpoint from the old zone is reused, so its
                            // HttpTransport object carries over; only new addresses get a fresh
                            // transport.
                            var originFound = false;

                            if (client != null)
                            {
                                foreach (var instance in client.Endpoints)
                                {
                                    if (instance.BaseUri == instanceUri)
                                    {
                                        instances.Add(instance);
                                        originFound = true;
                                        break;
                                    }
                                }
                            }

                            if (!originFound)
                            {
                                instances.Add(new HttpTransport(instanceUri));
                                LogManager.Write(LogLevel.Debug, $"Found remote zone instance {{0}} for {{1}}", uriInfo, instanceUri);
                            }
                        }

                        // When every resolved address was skipped, or none came back, this behaves
                        // like a failed lookup: keep the old zone or throw ZoneUnavailable.
                        if (instances.Count == 0)
                        {
                            if (client == null)
                            {
                                LogManager.Write(LogLevel.Error, $"No instances available for {{0}}, no other instances to reuse connection information from", uriInfo);
                                throw new FaultException(FaultCode.ZoneUnavailable);
                            }
                            else
                            {
                                LogManager.Write(LogLevel.Debug, $"No instances available for {{0}}, re-using existing connection information for {{1}} instances", uriInfo, client.Endpoints.Count);
                                return client;
                            }
                        }

                        LogManager.Write(LogLevel.Debug, $"DNS instances discovered for {{0}} ({{1}} total, {{2}} previous)", uriInfo, instances.Count, (client != null) ? client.Endpoints.Count : 0);

                        // An existing zone is updated in place, so the same object and its cookies
                        // stay with the URI while the endpoint list is swapped.
                        if (client == null)
                            client = new ServerZone { Endpoints = instances };
                        else
                            client.Endpoints = instances;

                        return client;
                    }
                // The configured URI is the single endpoint. An existing zone is returned
                // unchanged, so its endpoints are not rebuilt.
                case LoadBalanceMode.LocalOnly:
                    {
                        if (client == null)
                        {
                            client = new ServerZone
                            {
                                Endpoints = new List<HttpTransport>() {
                                    new HttpTransport(uriInfo)
                                }
                            };
                        }

                        return client;
                    }
                default:
                    {
                        return null;
                    }
            }
        }
        catch (FaultException)
        {
            // FaultExceptions raised above were already logged, so they pass through without a
            // second entry.
            throw;
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, $"Encountered an unexpected error while processing zone {{0}}", ex);
            throw;
        }
    }

    /// <summary>
    /// A null context names no zone, so it fails as ZoneUnavailable instead of with a
    /// NullReferenceException.
    /// </summary>
    internal static ServerZone GetZone(ApiContext context)
    {
        if (context == null)
        {
            throw new FaultException(FaultCode.ZoneUnavailable);
        }

        return GetZoneByUri(context.ZoneURI);
    }

    internal static ServerZone GetZoneByUri(string uri)
    {
        return ClusterCache.GetOrAdd(uri, CacheBehavior.Valid);
    }

    private static void NetworkAddressChanged(object sender, EventArgs e)
    {
        InvalidateZones();
    }

    /// <summary>
    /// Cached zones are expired only in DNS mode. This is called on network address changes and
    /// when Session.LoadBalancing changes.
    /// </summary>
    internal static void InvalidateZones()
    {
        switch (Session.LoadBalancing)
        {
            case LoadBalanceMode.DNS:
                LogManager.Write(LogLevel.Debug, $"Network address changed, expiring cache entries to check for DNS updates...");
                break;
            default:
                return;
        }

        ClusterCache.Expire();
    }

    /// <summary>
    /// Reads the SessionID cookie of the context's zone. Returns null when the cookie is absent or
    /// its value doesn't parse as a GUID.
    /// </summary>
    internal static Guid? GetSessionId(ApiContext context)
    {
        var cookie = ServerZone
            .GetZone(context)
            .Cookies["SessionID"];

        if ((cookie == null) || !Guid.TryParse(cookie.Value, out Guid sessionId))
        {
            return null;
        }

        return sessionId;
    }

    /// <summary>
    /// Adds a SessionID cookie with path "/" and the zone URI as domain to the zone's shared
    /// collection, so GetSessionId finds it for any context with the same zone URI.
    /// </summary>
    internal static void SetSessionId(ApiContext context, Guid sessionId)
    {
        ServerZone
            .GetZone(context)
            .Cookies
            .Add(new Cookie("SessionID", sessionId.ToString(), "/", context.ZoneURI));
    }

    /// <summary>
    /// Returns the first OK download across the endpoints. Every result except Blocked counts as an
    /// attempt, and the fallback pass runs only when the first pass counted none. Example: if A and
    /// B are both Blocked, the count is 0 and both are retried with isFallback set; if A failed,
    /// the count is 1 and ZoneUnavailable is thrown after one pass.
    /// </summary>
    internal static DownloadResponse Download(ApiContext context, string interfaceUri, DateTime? lastModified = null, bool allowNotModified = false)
    {
        var isFallback = false;
        int operationCount = 0;
        ServerZone client = ServerZone.GetZone(context);

        do
        {
            foreach (var instance in client.Endpoints)
            {
                // Starts as Failed so the finally log has a result even when instance.Download
                // throws; the exception still propagates and ends the loop.
                DownloadResponse response = new DownloadResponse(RequestResult.Failed);

                LogManager.Write(LogLevel.Verbose, "Requesting {{0}}{{1}}", instance.BaseUri.DnsSafeHost, interfaceUri);

                try
                {
                    response = instance.Download(client, context, interfaceUri, isFallback, lastModified, allowNotModified);
                }
                finally
                {
                    LogManager.Write(LogLevel.Verbose, "Completed {{0}}{{1}} request: {{2}}", instance.BaseUri.DnsSafeHost, interfaceUri, response.Result);
                }

                if (response.Result != RequestResult.Blocked)
                {
                    ++operationCount;
                }

                switch (response.Result)
                {
                    case RequestResult.OK:
                        {
                            return response;
                        }
                }
            }

            if (isFallback)
                break;

            isFallback = true;

        } while (operationCount == 0);

        throw new FaultException(FaultCode.ZoneUnavailable);
    }

    /// <summary>
    /// The reply body is parsed and discarded, but a fault in it still throws.
    /// </summary>
    internal static void Send(ApiContext context, string interfaceUri, object data, int? timeout = null)
    {
        SendAndParse(context, interfaceUri, data, typeof(ResponseBase), timeout);
    }

    /// <summary>
    /// Serializes data, when given, to JSON in memory, sends it through OpenStream and parses the
    /// reply as responseType, which must derive from ResponseBase for the cast. A reply with a
    /// fault throws; a null parse result is returned as is.
    /// </summary>
    internal static ResponseBase SendAndParse(ApiContext context, string interfaceUri, object data, Type responseType, int? timeout = null, bool allowNotModified = false)
    {
        Stream stream;

        if (data != null)
        {
            // The writer and its memory stream are disposed only after OpenStream returns, so the
            // body stays open while endpoints are tried.
            using (var req = new StreamWriter(new MemoryStream(1024)))
            {
                JsonSerializer.ToStream(data, req, JsonObject);

                stream = OpenStream(context, interfaceUri, req.BaseStream, timeout: timeout, allowNotModified: allowNotModified);
            }
        }
        else
        {
            stream = OpenStream(context, interfaceUri, null, timeout: timeout, allowNotModified: allowNotModified);
        }

        using (stream)
        {
            ResponseBase response = (ResponseBase)JsonSerializer.FromStream(responseType, stream, JsonObject);

            if (response != null && response.fault != null)
                throw new FaultException(response);

            return response;
        }
    }

    /// <summary>
    /// Uses the same endpoint and fallback loop as Download, but returns the raw reply stream of
    /// the first OK result, which the caller must dispose. The same data stream is passed to each
    /// endpoint tried.
    /// </summary>
    internal static Stream OpenStream(ApiContext context, string interfaceUri, Stream data, string contentType = null, int? timeout = null, bool allowNotModified = false)
    {
        var isFallback = false;
        int operationCount = 0;
        ServerZone client = ServerZone.GetZone(context);

        do
        {
            foreach (var instance in client.Endpoints)
            {
                RequestResult result = RequestResult.Failed;

                LogManager.Write(LogLevel.Verbose, "Executing {{0}}{{1}} request", instance.BaseUri.DnsSafeHost, interfaceUri);

                Stream responseStream;

                try
                {
                    result = instance.Send(client, context, interfaceUri, data, out responseStream, isFallback, contentType, timeout, allowNotModified);
                }
                finally
                {
                    LogManager.Write(LogLevel.Verbose, "Completed {{0}}{{1}} request: {{2}}", instance.BaseUri.DnsSafeHost, interfaceUri, result);
                }

                if (result != RequestResult.Blocked)
                {
                    ++operationCount;
                }

                switch (result)
                {
                    case RequestResult.OK:
                        {
                            return responseStream;
                        }
                }
            }

            if (isFallback)
                break;

            isFallback = true;

        } while (operationCount == 0);

        throw new FaultException(FaultCode.ZoneUnavailable);
    }
}
