/// <summary>
/// Builds the site's web listener: it registers plugin and UI content handlers, creates a session
/// token for each request, counts requests and bandwidth, and adds security headers to responses.
/// RegisterHandlers adds a version handler first, then each discovered RequestHandlerAsync plugin,
/// then content handlers picked by which UI archive and folders exist on disk. GetSession builds an
/// EnvironmentContextToken that already carries a request cache scope. BeginRequest and EndRequest
/// work on whatever token sits in context.Session, opening and later disposing its scopes. The two
/// header callbacks resolve a zone from the request host and add headers from that zone's settings.
/// </summary>
internal class SiteListener : Galdezo.WebServer.Listener {
	internal SiteListener () {
		this.MonitorStreams = true;
	}
	
	internal void RegisterHandlers () {
		this.RegisterHandler (new VersionHandler (""));
		// Only plugin types with a public parameterless instance constructor are used, and the
		// rest are skipped without a log entry. A constructor that throws is logged as Critical
		// with the type name and exception, and the loop goes on, so one failing plugin does not
		// stop the others from loading.
		foreach (var pluginType in global::Galdezo.Server.BLL.PluginSystem.GetClasses (typeof (global::Galdezo.WebServer.RequestHandlerAsync)))
		{
			var constructor = pluginType.GetConstructor (global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.CreateInstance | global::System.Reflection.BindingFlags.Public, null, new global::System.Type [0], null);
			if (constructor == null)
				continue;
			try {
				this.RegisterHandler (constructor.Invoke (new object [0]) as global::Galdezo.WebServer.RequestHandlerAsync);
			} catch (global::System.Exception ex) {
				global::Galdezo.Logger.LogManager.Write (global::Galdezo.Logger.LogLevel.Critical, "", new object[2] {pluginType.FullName, ex.ToString ()});
			}
		}

		var zipPath = global::System.IO.Path.Combine (global::Galdezo.Server.Config.Configuration.UIPath, "");
		var uiPath = global::System.IO.Path.Combine (global::Galdezo.Server.Config.Configuration.UIPath, "");
		// overlayPath stays null when no overlay is configured, which disables the overlay handler
		// below.
		var overlayPath = string.IsNullOrEmpty (global::Galdezo.Server.Config.Configuration.UIOverlayPath)?null:global::System.IO.Path.Combine (global::Galdezo.Server.Config.Configuration.UIOverlayPath, "");
		// The existence check runs once, and its result drives both the archive registration and
		// the choice of fallback default handler.
		var zipExists = global::System.IO.File.Exists (zipPath);

		// The archive handler has no security callback, so responses it serves get none of the
		// zone headers. A missing archive is only logged, and registration carries on.
		if (zipExists)
			this.RegisterHandler (new global::Galdezo.WebServer.RequestContentHandler ("", zipPath, null));
		else
			global::Galdezo.Logger.LogManager.Write (global::Galdezo.Logger.LogLevel.Error, "", new object [1] {zipPath});
		// The overlay is registered with MatchStrict, and only when it is both configured and
		// present on disk.
		if (overlayPath != null && global::System.IO.Directory.Exists (overlayPath)) {
			global::Galdezo.Logger.LogManager.Write (global::Galdezo.Logger.LogLevel.Debug, "", new object [1] {overlayPath});
			this.RegisterHandler (new global::Galdezo.WebServer.RequestContentHandler ("", overlayPath, new global::Galdezo.WebServer.RequestSecurity.Handler (SiteListener.ApplySecurityHeaders)) {
				MatchStrict = true
			});
		}
		// The unpacked UI folder is preferred as the default handler. If it is missing but the
		// archive exists, files are served from inside the archive, and only in that case are the
		// themes and extra folders registered. If neither exists, the error is logged and no
		// default handler is set.
		if (global::System.IO.Directory.Exists (uiPath)) {
			global::Galdezo.Logger.LogManager.Write (global::Galdezo.Logger.LogLevel.Debug, "", new object [1] {uiPath});
			this.SetDefaultHandler (new global::Galdezo.WebServer.RequestContentHandler ("", uiPath, new global::Galdezo.WebServer.RequestSecurity.Handler (SiteListener.ApplySecurityHeaders)));
		} else if (zipExists) {
			global::Galdezo.Logger.LogManager.Write (global::Galdezo.Logger.LogLevel.Debug, "", new object [1] {zipPath});
			this.SetDefaultHandler (new global::Galdezo.WebServer.RequestZipContentHandler ("", zipPath, new global::Galdezo.WebServer.RequestSecurity.Handler (SiteListener.ApplySecurityHeaders)));
			if (global::System.IO.Directory.Exists (global::Galdezo.Server.Config.Configuration.ThemesPath))
				this.RegisterHandler (new global::Galdezo.WebServer.RequestContentHandler ("", global::Galdezo.Server.Config.Configuration.ThemesPath, new global::Galdezo.WebServer.RequestSecurity.Handler (SiteListener.ApplySecurityHeaders)));
			else
				global::Galdezo.Logger.LogManager.Write (global::Galdezo.Logger.LogLevel.Error, "", new object [1] {global::Galdezo.Server.Config.Configuration.ThemesPath});
			var extraPath = global::System.IO.Path.Combine (global::Galdezo.Server.Config.Configuration.UIPath, "");
			if (global::System.IO.Directory.Exists (extraPath))
				this.RegisterHandler (new global::Galdezo.WebServer.RequestContentHandler ("", extraPath, new global::Galdezo.WebServer.RequestSecurity.Handler (SiteListener.ApplySecurityHeaders)));
		} else
			global::Galdezo.Logger.LogManager.Write (global::Galdezo.Logger.LogLevel.Error, "", new object [1] {uiPath});
		// This handler is added whichever branch ran above. It uses the cached variant, so it also
		// sends a one-day max-age.
		if (global::System.IO.Directory.Exists (global::System.IO.Path.Combine (global::Galdezo.Server.Config.Configuration.UIPath, "")))
			this.RegisterHandler (new global::Galdezo.WebServer.RequestContentHandler ("", global::System.IO.Path.Combine (global::Galdezo.Server.Config.Configuration.UIPath, ""), new global::Galdezo.WebServer.RequestSecurity.Handler (SiteListener.ApplyCachedSecurityHeaders)));
	}

	/// <summary>
	/// Redirects only when the host resolves to a zone whose Enabled flag is true. An unknown host
	/// yields null, and the result is false.
	/// </summary>
	public override bool ShouldRedirect (global::System.Uri uri, bool hasSecureAddressBinding) {
		return global::Galdezo.Server.BLL.Database.System.Zones.Resolve (uri.Host, global::Galdezo.Cache.CacheBehavior.Default, global::Galdezo.Cache.CacheAccess.Read)?.Enabled ?? false;
	}

	/// <summary>
	/// The global request counter goes up for every request, including requests with no session or
	/// zone.
	/// </summary>
	protected override void BeginRequest (global::Galdezo.WebServer.HttpContext context) {
		var metrics = new RequestMetricsContext ();
		var webRequests = global::Galdezo.Server.BLL.Database.Insights.WebRequests;
		webRequests.Increment ();
		metrics.Zone = null;
		if (context.Session is global::Galdezo.Server.BLL.EnvironmentContextToken token) {
			metrics.Zone = token.Zone;
			// A fresh EnvironmentScope is made per request and disposed in EndRequest. The cache
			// scope is created only when GetSession did not already set one, for example when a
			// token comes back with its scope cleared by a previous EndRequest.
			token.Scope = new global::Galdezo.Server.BLL.EnvironmentScope (token);
			if (token.RequestCacheScope == null)
				token.RequestCacheScope = new global::Galdezo.DAL.CacheScope (global::Galdezo.Cache.CacheBehavior.Valid, global::Galdezo.Cache.CacheAccess.Read, global::Galdezo.DAL.QueryOptions.None);
		}
		// With a zone, a per-request RequestMetricsContext feeds both the global and the zone
		// bandwidth counters. Without one, the shared delegates from BandwidthHandlers update only
		// the global counters. They are built on first use and kept in static fields, so later
		// requests reuse them.
		if (metrics.Zone != null) {
			metrics.Zone.Insights.WebRequests.Increment ();
			context.Request.ReadProgressChanged += new global::Galdezo.Common.MonitorStream.ProgressEventHandler (metrics.TrackBytesIn);
			context.Response.WrittenProgressChanged += new global::Galdezo.Common.MonitorStream.ProgressEventHandler (metrics.TrackBytesOut);
		} else {
			context.Request.ReadProgressChanged += BandwidthHandlers.InboundProgressHandler ?? (BandwidthHandlers.InboundProgressHandler = new global::Galdezo.Common.MonitorStream.ProgressEventHandler (BandwidthHandlers.Instance.CountBytesIn));
			context.Response.WrittenProgressChanged += BandwidthHandlers.OutboundProgressHandler ?? (BandwidthHandlers.OutboundProgressHandler = new global::Galdezo.Common.MonitorStream.ProgressEventHandler (BandwidthHandlers.Instance.CountBytesOut));
		}
		// These headers are added to every response, before any handler or security callback runs.
		context.Response.AddHeader ("", "");
		context.Response.AddHeader ("", "noopener noreferrer");
	}

	protected override void EndRequest (global::Galdezo.WebServer.HttpContext context) {
		// The token is flushed before its scopes are disposed. Each scope is set to null
		// afterwards, so a token used again never holds a disposed scope and gets a new cache
		// scope in BeginRequest.
		if (context.Session is global::Galdezo.Server.BLL.EnvironmentContextToken token) {
			token.Flush ();
			if (token.Scope != null) {
				token.Scope.Dispose ();
				token.Scope = null;
			}
			if (token.RequestCacheScope != null) {
				token.RequestCacheScope.Dispose ();
				token.RequestCacheScope = null;
			}
		}
	}

	/// <summary>
	/// Matches the RequestSecurity.Handler signature. Returning false with a status code rejects
	/// the request. Any MIME type other than the one tested passes with OK and gets no headers.
	/// </summary>
	private static bool ApplyCachedSecurityHeaders (global::Galdezo.WebServer.HttpContext context, global::Galdezo.WebServer.MimeType mimeType, global::Galdezo.WebServer.RequestSecurity.Context securityContext, out global::System.Net.HttpStatusCode statusCode) {
		statusCode = global::System.Net.HttpStatusCode.OK;
		if (!mimeType.Type.Equals (""))
			return true;
		var zone = global::Galdezo.Server.BLL.Database.System.Zones.Resolve (context.Request.Url.Host, global::Galdezo.Cache.CacheBehavior.Default, global::Galdezo.Cache.CacheAccess.Read);
		// For an unknown host, IgnoreUnknownZones decides the outcome: a 404 with false, or
		// acceptance with no headers added.
		if (zone == null) {
			if (global::Galdezo.Server.Config.Configuration.IgnoreUnknownZones) {
				statusCode = global::System.Net.HttpStatusCode.NotFound;
				return false;
			}
			else
				return true;
		}
		// HSTS is sent only over secure connections. 86400 seconds is 24 × 3600, so browsers may
		// cache the file for one day.
		if (zone.HstsValue != null && context.Request.IsSecureConnection)
			context.Response.AddHeader ("", zone.HstsValue);
		context.Response.AddHeader ("", "max-age=86400");
		return true;
	}

	/// <summary>
	/// Uses the same MIME gate and unknown-zone rule as ApplyCachedSecurityHeaders, and adds
	/// Report-To, HSTS and a content security policy chosen by the request path.
	/// </summary>
	private static bool ApplySecurityHeaders (global::Galdezo.WebServer.HttpContext context, global::Galdezo.WebServer.MimeType mimeType, global::Galdezo.WebServer.RequestSecurity.Context securityContext, out global::System.Net.HttpStatusCode statusCode) {
		statusCode = global::System.Net.HttpStatusCode.OK;
		if (!mimeType.Type.Equals (""))
			return true;
		var zone = global::Galdezo.Server.BLL.Database.System.Zones.Resolve (context.Request.Url.Host, global::Galdezo.Cache.CacheBehavior.Default, global::Galdezo.Cache.CacheAccess.Read);
		if (zone == null) {
			if (global::Galdezo.Server.Config.Configuration.IgnoreUnknownZones) {
				statusCode = global::System.Net.HttpStatusCode.NotFound;
				return false;
			}
			else
				return true;
		}
		if (zone.ReportToValue != null)
			context.Response.AddHeader ("", zone.ReportToValue);
		if (zone.HstsValue != null && context.Request.IsSecureConnection)
			context.Response.AddHeader ("", zone.HstsValue);
		var absolutePath = context.Request.Url.AbsolutePath;
		// Paths under the first prefix get the policy that allows any framing site. In all header
		// choices below, CspEnforce picks which header name carries the policy.
		if (absolutePath.StartsWith ("", global::System.StringComparison.OrdinalIgnoreCase)) {
			if (zone.CspAnyFrameSitesValue != null)
				context.Response.AddHeader (zone.CspEnforce?"":"", zone.CspAnyFrameSitesValue);
		} else {
			// When enforcing, framing is refused unless the referrer matches CspFrameSites. For
			// example, a request with no referrer gets frame-ancestors 'none'. When CspEnforce is
			// false, no frame-ancestors header is added at all.
			if (zone.CspEnforce) {
				var referrer = context.Request.UrlReferrer;
				if (referrer == null || !global::Galdezo.Common.UrlExtensions.IsMatch (referrer, zone.CspFrameSites))
					context.Response.AddHeader ("", "frame-ancestors 'none'");
			}
			// Two path prefixes get the form policy, and every other path gets the zone's general
			// CspValue, when that value is set.
			if (absolutePath.StartsWith ("", global::System.StringComparison.OrdinalIgnoreCase) || absolutePath.StartsWith ("", global::System.StringComparison.OrdinalIgnoreCase)) {
				if (zone.CspAnyFormValue != null)
					context.Response.AddHeader (zone.CspEnforce?"":"", zone.CspAnyFormValue);
			} else if (zone.CspValue != null)
				context.Response.AddHeader (zone.CspEnforce?"":"", zone.CspValue);
		}
		return true;
	}

	/// <summary>
	/// Requests whose method matches the tested method get no session and return null.
	/// </summary>
	public override object GetSession (global::Galdezo.WebServer.HttpContext context, global::Galdezo.WebServer.RequestHandlerAsync handler) {
		if (context.Request.Method.Equals ("", global::System.StringComparison.OrdinalIgnoreCase))
			return null;
		try {
			// The cache scope is created before the token lookup. If no token results, the scope
			// is disposed here, because nothing else would own it.
			var cacheScope = new global::Galdezo.DAL.CacheScope (global::Galdezo.Cache.CacheBehavior.Valid, global::Galdezo.Cache.CacheAccess.Read, global::Galdezo.DAL.QueryOptions.None);
			global::Galdezo.Server.BLL.EnvironmentContextToken token;
			// Server request handlers supply their own session-cookie flag and cache behavior.
			// Other handlers use false and CacheBehavior.Valid.
			if (handler is global::Galdezo.Server.BLL.RequestHandler serverHandler) {
				token = global::Galdezo.Server.BLL.EnvironmentContextToken.Get (context, null, serverHandler.SessionCookie, serverHandler.SessionCacheBehavior);
			} else
				token = global::Galdezo.Server.BLL.EnvironmentContextToken.Get (context, null, false, global::Galdezo.Cache.CacheBehavior.Valid);
			if (token != null)
				token.RequestCacheScope = cacheScope;
			else
				cacheScope.Dispose ();
			return token;
		} catch (global::System.Exception ex) {
			global::Galdezo.Logger.LogManager.Write (global::Galdezo.Logger.LogLevel.Critical, "", ex);
			return null;
		}
	}

	/// <summary>
	/// Holds the zone for one request. BeginRequest subscribes its tracking methods only after Zone
	/// is set to a non-null value, which they depend on.
	/// </summary>
	private sealed class RequestMetricsContext {
		public global::Galdezo.Server.BLL.Zone Zone;
		
		public RequestMetricsContext () {
		}
		
		internal void TrackBytesIn (object sender, global::Galdezo.Common.MonitorStream.ProgressEventArgs e) {
			global::Galdezo.Server.BLL.Database.Insights.BandwidthIn.Add (e.BytesProcessed);
			this.Zone.Insights.BandwidthIn.Add (e.BytesProcessed);
		}

		internal void TrackBytesOut (object sender, global::Galdezo.Common.MonitorStream.ProgressEventArgs e) {
			global::Galdezo.Server.BLL.Database.Insights.BandwidthOut.Add (e.BytesProcessed);
			this.Zone.Insights.BandwidthOut.Add (e.BytesProcessed);
		}
	}

	/// <summary>
	/// Has no instance state. The static fields hold the two delegates that are shared by all
	/// requests without a zone.
	/// </summary>
	[global::System.Serializable]
	private sealed class BandwidthHandlers {
		public static global::Galdezo.Common.MonitorStream.ProgressEventHandler InboundProgressHandler;
		public static global::Galdezo.Common.MonitorStream.ProgressEventHandler OutboundProgressHandler;
		public static readonly BandwidthHandlers Instance = new BandwidthHandlers ();
		public BandwidthHandlers() {
		}

		internal void CountBytesIn (object sender, global::Galdezo.Common.MonitorStream.ProgressEventArgs e) {
			global::Galdezo.Server.BLL.Database.Insights.BandwidthIn.Add (e.BytesProcessed);
		}

		internal void CountBytesOut (object sender, global::Galdezo.Common.MonitorStream.ProgressEventArgs e) {
			global::Galdezo.Server.BLL.Database.Insights.BandwidthOut.Add (e.BytesProcessed);
		}
	}
}
