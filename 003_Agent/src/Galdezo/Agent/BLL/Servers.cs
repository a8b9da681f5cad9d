/*
 * Sends the agent's HTTP requests to one zone server and keeps that server's OAuth2 device token
 * current. Send is the shared path for every call: it picks a bearer token, builds the body, waits
 * on the async client, turns error responses into exceptions and shapes the result by the
 * requested return type. RefreshToken, SetToken and the refresh timer replace the token under a
 * lock on the OAuth2 client and raise TokenUpdated on each change, and Send retries once after a
 * successful refresh. PingServer tries the RPC connection first, then falls back to an HTTP ping.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Timers;
using Galdezo.Agent.Rpc;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Galdezo.WebServer;

namespace Galdezo.Agent.BLL;

public sealed class Servers
{
    /// <summary>
    /// Selects which bearer token Send attaches; None sends the request without an Authorization
    /// header.
    /// </summary>
    public enum TokenType
    {
        None,
        Device,
        Content,
        User
    }

    private static readonly JsonObjectContract JsonContract = new()
    {
        DateTimeFormat = DateTimeFormat.ISO8601_UTC
    };

    /// <summary>
    /// IsServerError returns true for any status in this set, and PingServer then reports
    /// Unidentified instead of Unavailable.
    /// </summary>
    private static readonly HashSet<int> ServerErrorStatusCodes = [403, 500, 502, 503, 504, 530, 598];
    private readonly Zone _zone;
    private readonly Uri _baseUri;
    /// <summary>
    /// Shared by all instances and replaced whenever the network changes; volatile so every thread
    /// reads the latest instance.
    /// </summary>
    private static volatile HttpClient _httpClient;

    private readonly OAuth2Client _oauthClient;
    private readonly System.Timers.Timer _refreshTimer = new() { AutoReset = true, Enabled = false };
    private volatile OAuth2Token _token;

    internal event EventHandler<TokenUpdatedArgs> TokenUpdated;

    internal string DeviceToken => _token?.AccessToken;

    /// <summary>
    /// Returns the token's "galdezo_content_token" parameter when it is a non-empty string,
    /// otherwise falls back to the device access token, which may itself be null.
    /// </summary>
    internal string ContentToken
    {
        get
        {
            object result = null;
            return _token?.Parameters?.TryGetValue("galdezo_content_token", out result) == true && result is string content &&
                   !string.IsNullOrEmpty(content)
                ? content
                : DeviceToken;
        }
    }

    /// <summary>
    /// Builds the first client eagerly, then swaps in a fresh one on each network change so new
    /// requests do not reuse connections from the old network.
    /// </summary>
    static Servers()
    {
        _httpClient = CreateHttpClient();
        NetworkObserver.NetworkChanged += () => _httpClient = CreateHttpClient();
    }

    internal Servers(Zone parent)
    {
        _baseUri = new Uri(parent.Uri);
        _zone = parent;
        // The OAuth2 client receives the shared HttpClient instance as it is at construction; the
        // token endpoint is "auth/token" resolved against the zone URI.
        _oauthClient = new OAuth2Client("YOUR_CLIENT_ID", null, new Uri(_baseUri, "auth/token"), null, false, _httpClient);
        // The timer starts disabled and runs only after SetToken or a successful RefreshToken sets
        // its interval.
        _refreshTimer.Elapsed += OnRefreshTimerElapsed;
    }

    private static bool IsServerError(HttpStatusCode statusCode)
    {
        return ServerErrorStatusCodes.Contains((int) statusCode);
    }

    /// <summary>
    /// Connections are pooled for at most 15 minutes, only TLS 1.2 and 1.3 are enabled, and the
    /// client timeout is eight hours, so per-request limits come from Send's timeout argument.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        LogManager.Write(LogLevel.Debug, "Creating new http client instance ...");
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 4,
            SslOptions =
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            },
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(15)
        };
        var httpClient = new HttpClient(handler, true)
        {
            Timeout = new TimeSpan(8, 0, 0)
        };
        return httpClient;
    }

    private void OnTokenUpdated(OAuth2Token token)
    {
        TokenUpdated?.Invoke(this, new TokenUpdatedArgs(token));
    }

    /// <summary>
    /// Synchronous request helper: a null body means GET, any other body means POST. TReturn picks
    /// the result: HttpResponseMessage is returned undisposed to the caller, Stream and byte[] get
    /// the body, and any other type is deserialized from JSON.
    /// </summary>
    private TReturn Send<TReturn>(string path, object body = null, TokenType tokenType = TokenType.Device,
        bool allowRetry = true, int timeout = -1, DateTime? ifModifiedSince = null) where TReturn : class
    {
        using var message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, new Uri(_baseUri, path));
        HttpResponseMessage httpResponseMessage = null;
        try
        {
            // The User token comes from the current environment's web session and throws if none
            // is present; an empty Device or Content token downgrades the request to
            // TokenType.None.
            var token = tokenType switch
            {
                TokenType.Device => DeviceToken,
                TokenType.Content => ContentToken,
                TokenType.User => EnvironmentContextToken.Current?.WebSession?.Token?.ToString()
                                  ?? throw new AgentException("No web session token available"),
                _ => null
            };
            if (string.IsNullOrEmpty(token))
            {
                tokenType = TokenType.None;
            }
            else
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            LogManager.Write(LogLevel.Debug,
                $"Sending a HTTP/{message.Method} request to '{path}' at server [{_baseUri}] with {tokenType} auth token.");
            if (ifModifiedSince.HasValue)
            {
                message.Headers.IfModifiedSince = ifModifiedSince;
            }

            if (body != null)
            {
                // Streams and ready-made HttpContent are sent as given; any other object is
                // serialized to JSON bytes.
                switch (body)
                {
                    case Stream stream:
                        message.Content = new StreamContent(stream);
                        break;
                    case HttpContent content:
                        message.Content = content;
                        break;
                    default:
                    {
                        var bytes = JsonSerializer.ToBytes(body, JsonContract);
                        message.Content = new ByteArrayContent(bytes);
                        break;
                    }
                }
            }

            try
            {
                // A positive timeout is in milliseconds and its cancellation is reported as
                // TimeoutException; zero or negative leaves only the client's eight-hour timeout.
                if (timeout > 0)
                {
                    using var cts = new CancellationTokenSource(timeout);
                    try
                    {
                        httpResponseMessage = _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                            .GetAwaiter().GetResult();
                    }
                    catch (TaskCanceledException)
                    {
                        throw new TimeoutException();
                    }
                }
                else
                {
                    httpResponseMessage = _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead)
                        .GetAwaiter().GetResult();
                }
            }
            finally
            {
                // Content is kept undisposed while a retry is still allowed, because the retry
                // sends the same content object again.
                if (!allowRetry)
                    message.Content?.Dispose();
            }

            // 304 Not Modified counts as success so conditional requests reach the Stream and
            // byte[] handling below.
            if (!httpResponseMessage.IsSuccessStatusCode && httpResponseMessage.StatusCode != HttpStatusCode.NotModified)
            {
                RestErrorResponse restErrorResponse = null;
                try
                {
                    // The failed response is disposed whether or not its body parses as a REST
                    // error; a body that does not parse is ignored.
                    using var failedResponse = httpResponseMessage;
                    restErrorResponse =
                        JsonSerializer.FromStream<RestErrorResponse>(httpResponseMessage.Content.ReadAsStream(), JsonContract);
                }
                catch
                {
                    // ignored
                }

                if (restErrorResponse is not null)
                {
                    // Missing code or message in the error body fall back to a fixed code and the
                    // status name.
                    throw new RestException(httpResponseMessage.StatusCode,
                        restErrorResponse.Error?.Code ?? "MS-00001",
                        restErrorResponse.Error?.Message ?? $"{httpResponseMessage.StatusCode}");
                }

                throw new HttpRequestException(httpResponseMessage.ReasonPhrase ?? "The server returned an error response.",
                    null, httpResponseMessage.StatusCode);
            }

            if (typeof(TReturn) == typeof(HttpResponseMessage))
            {
                return httpResponseMessage as TReturn;
            }

            if (typeof(TReturn) == typeof(Stream))
            {
                // 304, 204 and an explicit Content-Length of zero all give Stream.Null and dispose
                // the response at once.
                if ((httpResponseMessage.StatusCode == HttpStatusCode.NotModified ||
                     httpResponseMessage.StatusCode == HttpStatusCode.NoContent) ||
                    ((httpResponseMessage.Content.Headers?.ContentLength ?? (-1L)) == 0L))
                {
                    httpResponseMessage.Dispose();
                    return Stream.Null as TReturn;
                }

                return new HttpClientContentStream(httpResponseMessage) as TReturn;
            }

            if (typeof(TReturn) == typeof(byte[]))
            {
                if ((httpResponseMessage.StatusCode == HttpStatusCode.NotModified ||
                     httpResponseMessage.StatusCode == HttpStatusCode.NoContent) ||
                    ((httpResponseMessage.Content.Headers?.ContentLength ?? (-1L)) == 0L))
                {
                    httpResponseMessage.Dispose();
                    return Array.Empty<byte>() as TReturn;
                }

                // With a known positive length the body is copied into an array of exactly that
                // size; otherwise it is buffered through a growing MemoryStream.
                if ((httpResponseMessage.Content.Headers?.ContentLength ?? (-1L)) > 0L)
                {
                    var buffer = new byte[httpResponseMessage.Content.Headers.ContentLength.Value];
                    using (var destination = new MemoryStream(buffer))
                    {
                        httpResponseMessage.Content.ReadAsStreamAsync().GetAwaiter().GetResult()
                            .CopyTo(destination);
                    }

                    return buffer as TReturn;
                }

                using MemoryStream memoryStream = new MemoryStream();
                httpResponseMessage.Content.ReadAsStreamAsync().GetAwaiter().GetResult().CopyTo(memoryStream);
                return memoryStream.ToArray() as TReturn;
            }

            using var response = httpResponseMessage;
            return JsonSerializer.FromStream<TReturn>(httpResponseMessage.Content.ReadAsStream(), JsonContract);
        }
        catch (RestException ex) when ((tokenType is TokenType.Device or TokenType.Content) && allowRetry &&
                                       ex.Code.Equals("AUTH002") && RefreshToken())
        {
            httpResponseMessage?.Dispose();
            // Resends the already-built content when there is one, so a JSON body is not
            // serialized twice.
            return Send<TReturn>(path, message.Content ?? body, tokenType, false, timeout, ifModifiedSince);
        }
        catch (RestException ex)
        {
            httpResponseMessage?.Dispose();
            LogManager.Write(LogLevel.Warning,
                $"Error while sending a HTTP/{message.Method} request to '{path}' at server [{_baseUri}] with {tokenType} auth token.",
                ex);
            throw;
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Warning,
                $"Error while sending a HTTP/{message.Method} request to '{path}' at server [{_baseUri}] with {tokenType} auth token.",
                ex);
            throw;
        }
    }

    internal Stream OpenContentStream(Content content)
    {
        return new ContentStream(content.Parent as Zone, content.ID, content.Size);
    }

    internal ContentPayload GetContentPayload(DateTime? ifModifiedSince)
    {
        // Anonymous GET with no retry; the caller's ifModifiedSince becomes If-Modified-Since, so
        // an unchanged payload comes back as 304 and ContentPayload turns it into an empty stream.
        return new ContentPayload(Send<HttpResponseMessage>("v1/install.ms", null, TokenType.None, false, -1, ifModifiedSince));
    }

    internal void ExecuteAction(ExecuteContext context, Shared.Action action, int step = 0)
    {
        Send<ActionExecuteResponse>("agent/action/execute", new ActionExecuteRequest
        {
            Action = action.ID,
            Step = step,
            Session = context.Environment.WebSession?.ID
        });
    }

    internal void Logout()
    {
        // Passing null sessions sends a logout request without a session list.
        LogoutSessions(null);
    }

    internal void LogoutSessions(params Guid[] sessions)
    {
        Send<LogoutResponse>("agent/logout", new LogoutRequest
        {
            Sessions = sessions
        });
    }

    internal API.ServerAgent.V1.Zone RefreshZone(RefreshRequest request)
    {
        return Send<API.ServerAgent.V1.Zone>("agent/refresh", request);
    }

    internal void ExecuteContextAction(ActionExecuteContext context, int step = 0)
    {
        ExecuteAction(context, context.Action, step);
    }

    /// <summary>
    /// Uploads a file as multipart form data and returns the ID of the first content the server
    /// reports. Without a device token it first forces a full refresh of the current environment's
    /// zone to obtain one, and throws if none appears.
    /// </summary>
    internal Guid UploadContent(string fileName, Stream stream, int? parent = null, string contentType = null)
    {
        if (DeviceToken == null)
        {
            var environmentContextToken = EnvironmentContextToken.Current;
            if (environmentContextToken?.Zone is not { } zone)
            {
                throw new InvalidOperationException(
                    "The current context does not have an environment context loaded, cannot reauthenticate the device.");
            }

            LogManager.Write(LogLevel.Debug, "Reauthenticating the device.");
            LogManager.Write(LogLevel.Debug, "Performing forced automatic actions for the environment.");
            zone.Refresh(environmentContextToken, ZoneRefreshType.ForceFullRefresh, TriggerEvent.Refresh, true);
            if (DeviceToken == null)
            {
                throw new InvalidOperationException("No device token set for the server.");
            }
        }

        // The boundary includes the current UTC tick count in hex, so each upload gets a different
        // boundary.
        using var content = new MultipartFormDataContent("----AslBoundary" + DateTime.UtcNow.Ticks.ToString("X"));
        if (string.IsNullOrWhiteSpace(contentType))
        {
            string extension = Path.GetExtension(fileName);
            // Without an explicit content type one is taken from the file extension, or the
            // default MIME type if the name has no extension.
            contentType = !string.IsNullOrEmpty(extension) ? MimeTypes.GetMimeByExtension(extension).Type : MimeTypes.Default.Type;
        }

        var streamContent = new StreamContent(stream);
        streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        content.Add(streamContent, "file", fileName);
        // With parent 12 the path becomes "svc2/content/?parent=12"; without a parent it is
        // "svc2/content/".
        var response = Send<AddContentResponse>("svc2/content/" + (parent.HasValue ? "?parent=" + parent.ToString() : ""), content);
        if (response.Contents.Count > 0)
        {
            return response.Contents[0].ID;
        }

        throw new Exception("Content was not added on server");
    }

    /// <summary>
    /// Echo check: the same payload is sent first over the RPC connection, then over HTTP, and only
    /// an identical echo counts as Success.
    /// </summary>
    internal PingResult PingServer(int timeout)
    {
        // The payload is the current tick count masked and formatted with at least six digits, so
        // consecutive pings usually differ.
        string payload = (DateTime.UtcNow.Ticks & 16777215L).ToString("D6");
        try
        {
            if (_zone.ZoneServer.Available && payload.Equals(((IPrimaryServer) _zone.ZoneServer).Ping(payload)))
            {
                LogManager.Write(LogLevel.Debug, "Ping result from RPC connection success.");
                return PingResult.Success;
            }
        }
        catch (WebException ex) when (ex.Status == WebExceptionStatus.RequestCanceled)
        {
        }
        catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.Faulted)
        {
            // A faulted WebSocket ends the ping as Unavailable without trying HTTP.
            return PingResult.Unavailable;
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Warning, "Error trying to ping the server.", ex);
        }

        try
        {
            var pingRequest = new PingRequest
            {
                Data = payload
            };
            // Runs with no token and 200 ms more than the caller's timeout; with allowRetry true
            // the token-refresh retry still does not apply, because that needs a device or content
            // token.
            var pingResponse = Send<PingResponse>("agent/ping", pingRequest, TokenType.None, true, timeout + 200);
            if (payload.Equals(pingResponse.Data))
            {
                return PingResult.Success;
            }

            LogManager.Write(LogLevel.Debug, "Sent ping: " + pingRequest.Data + ", received: " + pingResponse.Data);
            return PingResult.Unidentified;
        }
        catch (Exception ex)
        {
            var restException = ex as RestException;
            // Takes the status code from either a RestException or an HttpRequestException; any
            // other exception has no status and ends as Unavailable.
            if ((restException != null ? new HttpStatusCode?(restException.StatusCode) : (ex as HttpRequestException)?.StatusCode) is
                {
                } httpStatusCode)
            {
                // A 404 means the ping endpoint is missing, so the server is reported as
                // Incompatible; for example 503 gives Unidentified and 401 gives Unavailable.
                if (httpStatusCode == HttpStatusCode.NotFound)
                {
                    LogManager.Write(LogLevel.Debug, $"Ping on [{_baseUri}] no valid Galdezo server.");
                    return PingResult.Incompatible;
                }

                LogManager.Write(LogLevel.Debug, "Error trying to ping the server.", ex);
                return IsServerError(httpStatusCode) ? PingResult.Unidentified : PingResult.Unavailable;
            }

            LogManager.Write(LogLevel.Debug, "Error trying to ping the server.", ex);
            return PingResult.Unavailable;
        }
    }

    private void OnRefreshTimerElapsed(object sender, ElapsedEventArgs e)
    {
        RefreshToken();
    }

    /// <summary>
    /// Installs a token and schedules the refresh 30 seconds before expiry, never sooner than 60
    /// seconds: a token valid for 3600 seconds gives an interval of 3,570,000 ms, one valid for 50
    /// seconds gives 60,000 ms. TokenUpdated handlers run while the lock is held.
    /// </summary>
    internal void SetToken(OAuth2Token token)
    {
        lock (_oauthClient)
        {
            _refreshTimer.Stop();
            _token = token;
            double num = (token.Expires - DateTime.UtcNow).TotalSeconds;
            _refreshTimer.Interval = Math.Max(num - 30.0, 60.0) * 1000.0;
            _refreshTimer.Start();
            OnTokenUpdated(token);
        }
    }

    internal void StopRefresh()
    {
        lock (_refreshTimer)
        {
            _refreshTimer.Stop();
        }
    }

    /// <summary>
    /// Clears the token without raising TokenUpdated, so listeners keep the last token they saw.
    /// </summary>
    public void ClearDeviceToken()
    {
        lock (_oauthClient)
        {
            _refreshTimer.Stop();
            _token = null;
        }
    }

    /// <summary>
    /// Shared by the timer and Send's retry; the lock on the OAuth2 client keeps SetToken,
    /// ClearDeviceToken and concurrent refreshes from interleaving. Returns false when there is no
    /// token to refresh or the refresh fails.
    /// </summary>
    private bool RefreshToken()
    {
        lock (_oauthClient)
        {
            // Stopped first so the timer cannot fire during the refresh; it is restarted only on
            // success.
            _refreshTimer.Stop();
            if (_token == null)
            {
                return false;
            }

            try
            {
                _token = _oauthClient.Refresh(_token, new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token"
                }) ?? throw new Exception("No token retrieved from the refresh request");
                _refreshTimer.Interval = Math.Max((_token.Expires - DateTime.UtcNow).TotalSeconds - 30.0, 60.0) * 1000.0;
                _refreshTimer.Start();
                LogManager.Write(LogLevel.Debug, "Successfully refreshed device token.");
                OnTokenUpdated(_token);
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Error, "Could not refresh device token.", ex);
                // A failed refresh drops the token and notifies listeners with null, so later
                // requests go out without a device token until SetToken is called again.
                _token = null;
                OnTokenUpdated(null);
            }
        }

        return false;
    }

    internal string GetWebLink(string url)
    {
        string path = "v1/weblink";
        var webLinkRequest = new WebLinkRequest();
        webLinkRequest.Url = url;
        var webLinkResponse = Send<WebLinkResponse>(path, webLinkRequest, TokenType.User);
        return webLinkResponse?.WebLinkUrl;
    }

    internal JsonWebKeySet GetKeySet()
    {
        // The leading slash makes the URI resolve from the server root and drops any path in the
        // zone URI.
        string url = "/v1/.well-known/jwks.json";
        return Send<JsonWebKeySet>(url, null, TokenType.None);
    }

    /// <summary>
    /// Holds a downloaded content body with its Last-Modified time in UTC and its Content-Length;
    /// either may be null when the server omits the header.
    /// </summary>
    internal sealed class ContentPayload
    {
        private readonly DateTime? _lastModified;
        private readonly long? _length;
        private readonly Stream _stream;

        internal DateTime? LastModified => _lastModified;

        internal long? Length => _length;

        internal Stream Stream => _stream;

        internal ContentPayload(Stream stream, long length, DateTime lastModified)
        {
            _stream = stream;
            _length = length;
            _lastModified = lastModified;
        }

        internal ContentPayload(HttpResponseMessage response)
        {
            DateTime? lastModifiedUtc;
            var lastModified = response.Content.Headers.LastModified;
            if (!lastModified.HasValue)
            {
                lastModifiedUtc = null;
            }
            else
            {
                lastModifiedUtc = lastModified.GetValueOrDefault().UtcDateTime;
            }

            _lastModified = lastModifiedUtc;
            _length = response.Content.Headers.ContentLength;
            // 304 and 204 carry no body, so the response is disposed at once and the stream is
            // empty; otherwise the stream wraps the live response and reading it consumes the
            // body.
            if (response.StatusCode == HttpStatusCode.NotModified || response.StatusCode == HttpStatusCode.NoContent)
            {
                response.Dispose();
                _stream = Stream.Null;
            }
            else
            {
                _stream = new HttpClientContentStream(response);
            }
        }
    }
}
