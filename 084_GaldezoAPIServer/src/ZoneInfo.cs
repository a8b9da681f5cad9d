/*
 * Turns a zone URI into a cached list of server connections and sends API calls across those
 * connections until one answers. FetchZoneInfo builds the list either from DNS, with one
 * connection per usable address, or from the URI alone. The cache passes it the previous ZoneInfo,
 * so existing connections and the cookie collection carry over between refreshes. GetZoneInfo
 * reads the cache, and the SendRequest overloads serialize a body, try each connection in order
 * and deserialize the JSON reply. The static constructor sets up the contract, the cache and the
 * TLS flags before any call; a network address change expires every cached zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using Galdezo.API.Common;
using Galdezo.Json;
using Galdezo.Inventory;
using Galdezo.Logger;
using Galdezo.Cache;

namespace Galdezo.API.Server
{
    internal class ZoneInfo
    {
        /// <summary>
        /// Passed to every JsonSerializer call in this class, both for request bodies and for
        /// replies.
        /// </summary>
        private static readonly JsonObjectContract jsonContract;
        private static CacheProvider<string, ZoneInfo> zoneInfoCache = null;
        static ZoneInfo()
        {
            jsonContract = new JsonObjectContract()
            {
                DictionaryFormat = DictionaryFormat.Object,
                MemberSerialization = MemberSerialization.OptOut,
                NameConversion = JsonNameConverter.StrictCamelBack,
            };

            // Keyed by the zone URI string; FetchZoneInfo is the loader, and spans of 5 minutes,
            // 30 minutes and 8 hours are given as Refresh, Stale and Expires.
            zoneInfoCache = new CacheProvider<string, ZoneInfo>(
                FetchZoneInfo,
                new CachePolicy
                {
                    Refresh = new TimeSpan(0, 5, 0),
                    Stale = new TimeSpan(0, 30, 0),
                    Expires = new TimeSpan(8, 0, 0)
                }
            );

            // OR-ing adds TLS 1.1 and 1.2 and keeps whatever protocols were already enabled.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            NetworkChange.NetworkAddressChanged += ZoneInfo_NetworkAddressChanged;
        }

        #region Instance members
        /// <summary>
        /// Replaced as a whole by FetchZoneInfo on each successful refresh; the send loops walk it
        /// in list order.
        /// </summary>
        private List<ServerConnection> remotes = new List<ServerConnection>();
        private CookieCollection cookies = new CookieCollection();

        internal ZoneInfo()
        {
        }

        /// <summary>
        /// The getter hands out the live collection; the setter merges into it and never replaces
        /// it.
        /// </summary>
        internal CookieCollection Cookies
        {
            get
            {
                lock (cookies)
                {
                    return cookies;
                }
            }
            set
            {
                // An empty collection is ignored, so nothing is added.
                if (value.Count == 0)
                    return;

                lock (cookies)
                {
                    cookies.Add(value);
                }
            }
        }
        #endregion

        #region Cache callbacks
        /// <summary>
        /// Despite its name, fqdn must be a full absolute URI; a string that new Uri rejects is
        /// logged by the general catch below and rethrown.
        /// </summary>
        private static ZoneInfo FetchZoneInfo(string fqdn, ZoneInfo oldInfo)
        {
            try
            {
                Uri uri = new Uri(fqdn);
                // Read on every fetch, so a change to the mode takes effect at the next cache
                // refresh.
                LoadBalanceMode loadBalanceMode = Session.LoadBalancing;
                List<ServerConnection> newEntries = new List<ServerConnection>();

                switch (loadBalanceMode)
                {
                    case LoadBalanceMode.DNS:
                        LogManager.Write(LogLevel.Trace, "ZoneInfo.FetchZoneInfo lookup host '{0}'", fqdn);

                        IPAddress[] addrv;
                        try
                        {
                            addrv = Dns.GetHostAddresses(uri.DnsSafeHost);
                        }
                        catch (System.Net.Sockets.SocketException exp)
                        {
                            // Can not resolv hostname, either cached or new instances
                            LogManager.Write(LogLevel.Error, "ZoneInfo.FetchZoneInfo can not resolv '{0}' {1}", uri, exp.ToString());

                            // A failed lookup on refresh keeps the previous connections; only a
                            // first lookup with nothing cached fails the zone.
                            if (oldInfo != null)
                            {
                                LogManager.Write(LogLevel.Warning, "ZoneInfo.FetchZoneInfo unable to resolv server (use cached entries)");
                                return oldInfo;
                            }

                            LogManager.Write(LogLevel.Error, "ZoneInfo.FetchZoneInfo unable to resolv server");
                            throw new FaultException(FaultCode.ZoneUnavailable);
                        }

                        foreach (IPAddress addr in addrv)
                        {
                            // Unspecified addresses cannot be connected to, so they yield no
                            // connection.
                            if (addr.ToString() == "0.0.0.0" || addr.ToString() == "::")
                                continue;   // Never use 0.0.0.0

                            Uri nameURI = new Uri(uri.Scheme + "://" + (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + addr.ToString() + "]" : addr.ToString()) + ":" + uri.Port + uri.AbsolutePath);

                            // Create an remote entry for the resolved endpoint
                            bool cached = false;
                            // An address that was already cached reuses its existing
                            // ServerConnection object instead of getting a new one.
                            if (oldInfo != null)
                                foreach (ServerConnection remote in oldInfo.remotes)
                                {
                                    if (remote.URI == nameURI)
                                    {
                                        newEntries.Add(remote);
                                        cached = true;
                                        break;
                                    }
                                }

                            if (!cached)
                            {
                                newEntries.Add(new ServerConnection(nameURI));
                                LogManager.Write(LogLevel.Trace, "ZoneInfo.FetchZoneInfo create new cache entry '{0}' for '{1}'", uri, nameURI);
                            }
                        }
                        break;

                    // Just use provided URI, let system (dns cache) perform load balancing
                    case LoadBalanceMode.LocalOnly:
                        newEntries.Add(new ServerConnection(uri));
                        break;
                }

                // The list is also empty when DNS returns only unspecified addresses, or when the
                // mode is neither DNS nor LocalOnly.
                if (newEntries.Count == 0)
                {
                    // Use previous cached entries if any
                    if (oldInfo == null)
                    {
                        LogManager.Write(LogLevel.Error, "ZoneInfo.FetchZoneInfo: unable to resolv '{0}' to useable address", uri);
                        throw new FaultException(FaultCode.ZoneUnavailable);
                    }

                    LogManager.Write(LogLevel.Trace, "ZoneInfo.FetchZoneInfo: unable to refresh cached entry '{0}' (use {1} cached entries)", uri, oldInfo.remotes.Count);
                    return oldInfo;
                }

                LogManager.Write(LogLevel.Trace, "ZoneInfo.FetchZoneInfo: set cache '{0}' with new {1} entries (previous {2} entries)", uri, newEntries.Count, oldInfo != null ? oldInfo.remotes.Count : 0);

                // Replace previously cached entries
                if (oldInfo == null)
                    oldInfo = new ZoneInfo();
                oldInfo.remotes = newEntries;
                return oldInfo;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception exp)
            {
                // Error in fetching content
                LogManager.Write(LogLevel.Error, "ZoneInfo.FetchZoneInfo: {0}", exp);
                throw;
            }
        }

        /// <summary>
        /// A null context fails as an unavailable zone instead of a null reference.
        /// </summary>
        private static ZoneInfo GetZoneInfo(ApiContext context)
        {
            if (context == null)
                throw new FaultException(FaultCode.ZoneUnavailable);

            // The zone URI is the cache key, so every context naming the same URI shares one
            // ZoneInfo, cookies included.
            return zoneInfoCache.GetOrAdd(context.ZoneURI, CacheBehavior.Stale);
        }

        private static void ZoneInfo_NetworkAddressChanged(object sender, EventArgs e)
        {
            LogManager.Write(LogLevel.Trace, "ZoneInfo.ZoneInfo_NetworkAddressChanged");
            // Expires every zone, not only those whose addresses changed.
            zoneInfoCache.Expire();
        }

        internal static void Refresh()
        {
            zoneInfoCache.Expire();
        }
        #endregion

        #region GlobalSession
        /// <summary>
        /// Returns null when the cookie is missing or its value does not parse as a Guid.
        /// </summary>
        internal static Guid? GetGlobalSession(ApiContext context)
        {
            Cookie cookie = GetZoneInfo(context).Cookies["globalSession"];
            Guid guid;
            if (cookie != null && Guid.TryParse(cookie.Value, out guid))
                return new Guid?(guid);
            return new Guid?();
        }

        internal static void SetGlobalSession(ApiContext context, Guid globalSession)
        {
            // Stored in the shared zone collection with the zone URI as the cookie domain, so
            // every context for this zone sees it.
            GetZoneInfo(context).Cookies.Add(new Cookie("globalSession", globalSession.ToString(), null, context.ZoneURI));
        }
        #endregion

        #region SendGet
        /// <summary>
        /// Same retry scheme as the stream SendRequest, but for a bodiless call that also reports
        /// the reply's MIME type and length.
        /// </summary>
        internal static Stream SendGetRequest(ApiContext context, string functionName, out string mime, out long length)
        {
            mime = null;
            length = 0;

            bool requestFailed = false;
            ZoneInfo info = GetZoneInfo(context);
            // At most two passes: the second, with queryFallback true, runs only when every entry
            // in the first pass returned Blocked. For example, two entries both Blocked lead to a
            // second pass, while one Failed entry ends the loop after the first pass and throws.
            for (bool queryFallback = false; ; queryFallback = true)
            {
                foreach (ServerConnection entry in info.remotes)
                {
                    RequestResult result = RequestResult.Failed;
                    LogManager.Write(LogLevel.Trace, "ZoneInfo.SendRequest : try entry '{0}' for function '{1}' ", entry.URI.DnsSafeHost, functionName);

                    Stream stream;
                    try
                    {
                        result = entry.Request(info, context, functionName, out stream, out mime, out length, queryFallback);
                    }
                    finally
                    {
                        LogManager.Write(LogLevel.Trace, "ZoneInfo.SendRequest endpoint '{0}' function '{1}' result '{2}'", entry.URI.DnsSafeHost, functionName, result);
                    }

                    // Any result other than Blocked counts as a real attempt, which rules out the
                    // fallback pass.
                    if (result != RequestResult.Blocked)
                        requestFailed = true;

                    if (result == RequestResult.OK)
                        return stream;
                }

                // An empty remotes list also leaves requestFailed false, so it gets one fallback
                // pass before failing.
                if (queryFallback == false && requestFailed == false)
                {
                    // Allow first time request (with empty cache) to try to get URI by query for discovery
                    continue;
                }
                break;
            }
            throw new FaultException(FaultCode.ZoneUnavailable);
        }
        #endregion

        #region SendRequest
        /// <summary>
        /// The reply is deserialized only to check for a fault, then discarded.
        /// </summary>
        internal static void SendRequest(ApiContext context, string functionName, object body, int? timeout = null)
        {
            SendRequest(context, functionName, body, typeof(ResponseBase), timeout);
        }

        internal static ResponseBase SendRequest(ApiContext context, string functionName, object body, Type responseType, int? timeout = null)
        {
            Stream responseStream;
            if (body != null)
            {
                // Memory stream capacity grows past 1024 as needed; disposing the writer also
                // disposes the body stream, which happens only after the send returns.
                using (StreamWriter writer = new StreamWriter(new MemoryStream(1024)))
                {
                    JsonSerializer.ToStream(body, writer, jsonContract);
                    responseStream = SendRequest(context, functionName, writer.BaseStream, timeout: timeout);
                }
            }
            else
            {
                responseStream = SendRequest(context, functionName, null, timeout: timeout);
            }

            using (responseStream)
            {
                // The reply is read as the caller's type, and a set fault field turns it into a
                // FaultException; a null reply is returned as null.
                ResponseBase response = (ResponseBase)JsonSerializer.FromStream(responseType, responseStream, jsonContract);
                if (response != null && response.fault != null)
                    throw new FaultException(response);
                return response;
            }
        }

        /// <summary>
        /// Connections are tried in list order, and the first OK result returns its reply stream.
        /// If none succeeds, the call throws ZoneUnavailable after at most two passes.
        /// </summary>
        internal static Stream SendRequest(ApiContext context, string functionName, Stream body, string contentType = null, int? timeout = null)
        {
            bool requestFailed = false;
            ZoneInfo info = GetZoneInfo(context);
            for (bool queryFallback = false; ; queryFallback = true)
            {
                foreach (ServerConnection entry in info.remotes)
                {
                    RequestResult result = RequestResult.Failed;
                    LogManager.Write(LogLevel.Trace, "ZoneInfo.SendRequest : try entry '{0}' for function '{1}' ", entry.URI.DnsSafeHost, functionName);

                    Stream stream;
                    try
                    {
                        result = entry.Request(info, context, functionName, body, out stream, queryFallback, contentType, timeout: timeout);
                    }
                    finally
                    {
                        LogManager.Write(LogLevel.Trace, "ZoneInfo.SendRequest endpoint '{0}' function '{1}' result '{2}'", entry.URI.DnsSafeHost, functionName, result);
                    }

                    if (result != RequestResult.Blocked)
                        requestFailed = true;

                    if (result == RequestResult.OK)
                        return stream;
                }

                if (queryFallback == false && requestFailed == false)
                {
                    // Allow first time request (with empty cache) to try to get URI by query for discovery
                    continue;
                }
                break;
            }
            throw new FaultException(FaultCode.ZoneUnavailable);
        }
        #endregion
    }
}
