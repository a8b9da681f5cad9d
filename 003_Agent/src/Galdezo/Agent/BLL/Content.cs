/*
 * Opens the byte stream for a content item, given its id, from a configured content server.
 * ContentLocation holds one server's URI template, auth mode, signature and priority, plus a
 * reachability flag and the UTC time it was last marked. ContentLocationHandler keeps a static map
 * from lower-case URI schemes to handler types, filled by RegisterHandler from the types
 * PluginSystem.GetClasses returns. Get picks a type by the scheme of a location's URI and
 * constructs it with the zone and location. The HTTP handler downloads through one shared
 * HttpClient, with optional auth and a resume offset, and the SMB handler opens a UNC file inside
 * an Impersonator scope.
 */
namespace Galdezo.Agent.BLL
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Authentication;
    using System.Text.RegularExpressions;
    using Galdezo.Agent.Config;
    using Galdezo.Agent.Shared;
    using Galdezo.Common;
    using Galdezo.Logger;

    public sealed class ContentLocation
    {
        /// <summary>
        /// Starts true, so a location counts as reachable until a Mark call clears it.
        /// </summary>
        private bool reachable = true;
        /// <summary>
        /// Stays MinValue until the first Mark call stores a UTC time.
        /// </summary>
        private DateTime accessed = DateTime.MinValue;

        /// <summary>
        /// Leaves every property unset until Load is called.
        /// </summary>
        internal ContentLocation()
        {
        }

        internal ContentLocation(AgentContentServer server)
        {
            Load(server);
        }

        internal string Uri { get; private set; }

        internal AgentContentServerAuth Auth { get; private set; }

        internal string Signature { get; private set; }

        internal int Priority { get; private set; }

        internal bool IsAvailable
        {
            get { return reachable; }
            private set { reachable = value; }
        }

        internal DateTime LastChecked
        {
            get { return accessed; }
            private set { accessed = value; }
        }

        internal string ResolveUri(Guid id)
        {
            return Variables.GlobalVariables.Parse(EnvironmentContextToken.System, Uri.Replace("{id}", id.ToString(), StringComparison.OrdinalIgnoreCase), true);
        }

        /// <summary>
        /// Does the same substitution as ResolveUri and differs only in the false passed as Parse's
        /// last argument.
        /// </summary>
        internal string ResolvePlainUri(Guid id)
        {
            return Variables.GlobalVariables.Parse(EnvironmentContextToken.System, Uri.Replace("{id}", id.ToString(), StringComparison.OrdinalIgnoreCase), false);
        }

        /// <summary>
        /// Always stamps LastChecked, but only logs when the flag goes from false to true, so
        /// repeated calls log once per change of state.
        /// </summary>
        internal void MarkUnavailable(string info)
        {
            LastChecked = DateTime.UtcNow;
            if (!IsAvailable)
            {
                IsAvailable = true;
                LogManager.Write(LogLevel.Warning, "Content- signalReachable AgentContentServer='" + Uri + "' info=" + info + ".");
            }
        }

        /// <summary>
        /// Always stamps LastChecked, and only on the change from true to false does it clear the
        /// flag and log the exception, so a run of failures gives one warning.
        /// </summary>
        internal void MarkAvailable(Exception e)
        {
            LastChecked = DateTime.UtcNow;
            if (IsAvailable)
            {
                IsAvailable = false;
                LogManager.Write(LogLevel.Warning, "Content- signalUnreachable AgentContentServer='" + Uri + "'.", e);
            }
        }

        /// <summary>
        /// Copies just the four config values and leaves the reachability flag and LastChecked
        /// alone, so calling it again to refresh a location keeps its state.
        /// </summary>
        internal void Load(AgentContentServer server)
        {
            Uri = server.uri;
            Auth = server.auth;
            Signature = server.signature;
            Priority = server.priority;
        }
    }

    public abstract class ContentLocationHandler
    {
        private static readonly Regex urinamematcher = new Regex(@"^(\w{1,5}):\/\/.*$", RegexOptions.Compiled);
        /// <summary>
        /// Static and shared by every handler; only RegisterHandler fills it, so Get reports every
        /// scheme as unknown until registration has run.
        /// </summary>
        private static readonly Dictionary<string, Type> handlers = new Dictionary<string, Type>();
        private readonly Zone zone;
        private readonly ContentLocation contentLocation;

        [UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2075:DynamicallyAccessedMemberTypes.PublicProperties", Justification = "Agent libraries are not trimmed")]
        public static void RegisterHandler()
        {
            // Each handler type must expose a public static property named Schemas that returns
            // IReadOnlyList<string>; a type without one is logged and skipped.
            foreach (var handlerType in PluginSystem.GetClasses(typeof(ContentLocationHandler)))
            {
                var propertyInfo = handlerType.GetProperty("Schemas", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

                var schemasObj = propertyInfo?.GetValue(null) as IReadOnlyList<string>;
                if (schemasObj == null)
                {
                    LogManager.Write(LogLevel.Warning, "Content- Type " + handlerType.FullName + " doesn't provide list of schemas (IReadOnlyList<string>).");
                    continue;
                }

                foreach (var schema in schemasObj)
                {
                    // Null or empty entries are ignored rather than registered.
                    if (string.IsNullOrEmpty(schema))
                    {
                        continue;
                    }

                    // Keys are lower-cased here and in Get, so "HTTPS" and "https" are the same
                    // scheme.
                    string key = schema.ToLowerInvariant();
                    // On a duplicate the first registered type keeps the scheme and the later one
                    // is only logged.
                    if (handlers.ContainsKey(key))
                    {
                        LogManager.Write(LogLevel.Warning, $"Content- Type {handlerType.FullName} is supporting '{key}' schema. But that schema has already been registered by {handlers[key].FullName}.");
                        continue;
                    }

                    handlers[key] = handlerType;
                    LogManager.Write(LogLevel.Debug, "Content- Registered schema type handler '" + key + "'.");
                }
            }
        }

        [UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2072:DynamicallyAccessedMemberTypes.PublicConstructors", Justification = "Agent libraries are not trimmed")]
        public static ContentLocationHandler Get(Zone zone, ContentLocation contentLocation)
        {
            // Get returns null, after a warning, when the URI has no scheme, the scheme is
            // unregistered, or construction throws.
            var m = urinamematcher.Match(contentLocation.Uri);
            if (!m.Success)
            {
                LogManager.Write(LogLevel.Warning, "Content- No schema type in URI '" + contentLocation.Uri + "'.");
                return null;
            }

            var typeIdent = m.Groups[1].Value.ToLowerInvariant();
            if (!handlers.ContainsKey(typeIdent))
            {
                LogManager.Write(LogLevel.Warning, "Content- Schema type '" + typeIdent + "' is unknown.");
                return null;
            }

            try
            {
                // The registered type needs a constructor taking a Zone and a ContentLocation in
                // that order, as both handlers in this file provide.
                return Activator.CreateInstance(handlers[typeIdent], new object[] { zone, contentLocation }) as ContentLocationHandler;
            }
            catch (Exception e)
            {
                LogManager.Write(LogLevel.Warning, "Content- Failed to create handler for schema type '" + typeIdent + "'.", e);
                return null;
            }
        }

        /// <summary>
        /// Returns a stream whose first byte is the item's byte at the given offset; the caller
        /// owns and disposes it.
        /// </summary>
        public abstract Stream Open(Guid id, long position);

        protected internal Zone Zone
        {
            get { return zone; }
        }

        protected internal ContentLocation ContentLocation
        {
            get { return contentLocation; }
        }

        public ContentLocationHandler(Zone zone, ContentLocation contentLocation)
        {
            this.zone = zone;
            this.contentLocation = contentLocation;
        }
    }

    public sealed class ContentLocationHandlerHttp : ContentLocationHandler
    {
        /// <summary>
        /// Volatile so that requests on any thread see the client the NetworkChanged handler last
        /// assigned.
        /// </summary>
        private static volatile HttpClient httpclient;
        private static readonly IReadOnlyList<string> schemas = new List<string>()
        {
            "http",
            "https",
        };

        public static IReadOnlyList<string> Schemas
        {
            get { return schemas; }
        }

        static ContentLocationHandlerHttp()
        {
            httpclient = CreateHttpClient();
            // Each network change builds a fresh client, so later requests use new connections
            // instead of sockets pooled before the change.
            NetworkObserver.NetworkChanged += () => httpclient = CreateHttpClient();
        }


        public ContentLocationHandlerHttp(Zone zone, ContentLocation contentLocation)
            : base(zone, contentLocation)
        {
        }

        private static HttpClient CreateHttpClient()
        {
            LogManager.Write(LogLevel.Debug, "Content- Replacing HTTP client instance...");
            // The handler allows eight connections per server, only TLS 1.2 or 1.3, no automatic
            // decompression, and recycles pooled connections after 15 minutes; passing true makes
            // the client dispose the handler.
            HttpClient hc = new HttpClient
            (
                new SocketsHttpHandler()
                {
                    MaxConnectionsPerServer = 8,
                    SslOptions =
                    {
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    },
                    AutomaticDecompression = DecompressionMethods.None,
                    PooledConnectionLifetime = TimeSpan.FromMinutes(15)
                },
                true
            );
            // The eight-hour client timeout bounds a whole download, while the two-minute
            // ReadTimeout set on the content stream bounds each stalled read.
            hc.Timeout = new TimeSpan(8, 0, 0);
            return hc;
        }

        public override Stream Open(Guid id, long position)
        {
            string url = this.ContentLocation.ResolveUri(id);

            if (this.ContentLocation.Auth == AgentContentServerAuth.QuerySignature && !string.IsNullOrWhiteSpace(this.ContentLocation.Signature))
            {
                char q = url.IndexOf('?') == -1 ? '?' : '&';
                url = url + q + this.ContentLocation.Signature;
            }

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                HttpResponseMessage response = null;
                try
                {
                    // ContentToken takes the pool's current token as an "AzMan" Authorization
                    // header and sends none when the token is empty.
                    if (this.ContentLocation.Auth == AgentContentServerAuth.ContentToken)
                    {
                        var token = this.Zone.ServerPool.ContentToken;
                        if (!string.IsNullOrEmpty(token))
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("AzMan", token);
                        }
                    }
                    else if (this.ContentLocation.Auth == AgentContentServerAuth.HeaderSignature && !string.IsNullOrWhiteSpace(this.ContentLocation.Signature))
                    {
                        // A signature such as "X-Key: abc" is split at its first colon into header
                        // "X-Key" and value "abc", both trimmed.
                        var idx = this.ContentLocation.Signature.IndexOf(':');
                        if (idx != -1)
                        {
                            request.Headers.Add(this.ContentLocation.Signature.Substring(0, idx).Trim(), this.ContentLocation.Signature.Substring(idx + 1).Trim());
                        }
                        else
                        {
                            // Without a colon the whole signature becomes a header name with a
                            // null value.
                            request.Headers.Add(this.ContentLocation.Signature, null as string);
                        }
                    }

                    // A resume from offset 100 sends "Range: bytes=100-"; offset zero sends no
                    // Range and asks for the whole body.
                    if (position > 0)
                    {
                        request.Headers.Range = new RangeHeaderValue(position, null);
                    }

                    // ResponseHeadersRead returns once headers arrive, leaving the body to be
                    // streamed, and the call blocks the thread until then.
                    response = httpclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();

                    if (!response.IsSuccessStatusCode)
                    {
                        // The message is the status code alone or followed by the reason phrase,
                        // such as "NotFound Not Found".
                        throw new Exception(response.ReasonPhrase == null ? response.StatusCode.ToString() : $"{response.StatusCode} {response.ReasonPhrase}");
                    }
                    else if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        // An empty 204 body is valid for a fresh download but means nothing is
                        // left to resume when an offset was asked for.
                        if (position > 0)
                        {
                            throw new Exception("Unexpected: Resume attempt at end of stream.");
                        }
                        else
                        {
                            return new MemoryStream(); //intentionally later disposed.
                        }
                    }

                    // The response passes to the wrapper stream here, and disposing that stream is
                    // left to the caller.
                    var stream = new HttpClientContentStream(response)
                    {
                        ReadTimeout = (int)TimeSpan.FromMinutes(2).TotalMilliseconds
                    };

                    // A 200 instead of 206 to a ranged request means the server sent the full
                    // body, so the first position bytes are copied into Stream.Null to reach the
                    // offset.
                    if (position > 0 && response.StatusCode == HttpStatusCode.OK)
                    {
                        LogManager.Write(LogLevel.Debug, $"Content- The source server did not support seek, we have to do the heavy lifting ourselves. Seeking {position} bytes ahead.");
                        stream.CopyChunkToAsync(Stream.Null, position).GetAwaiter().GetResult();
                    }
                    return stream;
                }
                catch
                {
                    // The response is disposed only on failure, since on success it lives on
                    // inside the returned stream.
                    response?.Dispose();
                    throw;
                }
            }
        }
    }

    public sealed class ContentLocationHandlerSmb : ContentLocationHandler
    {
        private static readonly IReadOnlyList<string> schemas = new List<string>()
        {
            "smb",
        };

        public static IReadOnlyList<string> Schemas
        {
            get { return schemas; }
        }

        public ContentLocationHandlerSmb(Zone zone, ContentLocation contentLocation)
            : base(zone, contentLocation)
        {
        }

        public override Stream Open(Guid id, long position)
        {
            Uri uri = new Uri(this.ContentLocation.ResolveUri(id));

            NetworkCredential credentials;
            // Credentials come from the URI's user info; without any, credentials stay null for
            // the Impersonator.
            if (uri.UserInfo?.Length > 0)
            {
                var slice = uri.UserInfo.IndexOf(':');
                var username = Uri.UnescapeDataString(uri.UserInfo.Substring(0, slice));
                string domain;
                // A backslash at index 0 or none at all leaves the domain null and the whole name
                // as the user.
                var domainssep = username.IndexOf('\\');
                if (domainssep > 0)
                {
                    domain = username.Substring(0, domainssep);
                    username = username.Substring(domainssep + 1);
                }
                else
                {
                    domain = null;
                }
                var password = Uri.UnescapeDataString(uri.UserInfo.Substring(slice + 1));
                if (domain != null)
                {
                    credentials = new NetworkCredential(username, password, domain);
                }
                else
                {
                    credentials = new NetworkCredential(username, password);
                }
            }
            else
            {
                credentials = null;
            }

            try
            {
                using (new Impersonator(credentials))
                {
                    try
                    {
                        var fileinfo = new FileInfo(@"\\" + uri.DnsSafeHost + uri.AbsolutePath.Replace('/', '\\'));
                        if (fileinfo == null || !fileinfo.Exists)
                        {
                            throw new Exception("Resource is unavailable on machine.");
                        }

                        // Opened read-only with FileShare.Read, so other readers may share the
                        // file while writers are refused.
                        var stream = fileinfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                        if (position > 0)
                        {
                            // A file stream can seek, so the offset is set directly instead of
                            // reading bytes up to it.
                            stream.Position = position;
                        }
                        return stream;
                    }
                    catch (Exception spe)
                    {
                        // Any failure inside the impersonation scope, including a missing file, is
                        // wrapped here and then wrapped again by the outer catch, so the cause
                        // sits two InnerException levels down.
                        throw new Exception("Failed to open file with local identity. Note: We do not impersonate identity until share root, so remote share must be world readable.", spe);
                    }
                }
            }
            catch (Exception ie)
            {
                throw new Exception("Failed to open file or impersonate. If credentials used are local accounts, make sure domain is prepended with @ char and is NOT BLANK.", ie);
            }
        }
    }
}
