/*
 * Captures the parts of an incoming request that other code reads as REST properties: filtered
 * headers, source and forwarded IP addresses, a platform guessed from the User-Agent, a language
 * from Accept-Language, and the URL. One constructor takes explicit addresses and headers and
 * leaves platform, language and URL unset. The other derives everything from an HttpRequest. Both
 * drop any header whose lower-cased name is in ignoreHeaders.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Galdezo.Rest;
using Galdezo.WebServer;
using Net = System.Net;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class EnvironmentRequest
	{
		/// <summary>
		/// Captures a leading two-letter, dash, two-letter tag, optionally followed by a comma and
		/// more text, and IgnoreCase also accepts "EN-us"; for example "de-DE,de;q=0.9" yields
		/// "de-DE".
		/// </summary>
		private static readonly Regex acceptLanguage = new Regex("^([a-z]{2}-[A-Z]{2})(?:,.+)?$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
		/// <summary>
		/// Entries are lower-case and compared ordinally, so callers must lower-case a name before
		/// the lookup.
		/// </summary>
		private static readonly HashSet<string> ignoreHeaders = new HashSet<string>(StringComparer.Ordinal) { "host", "connection", "content-length", "content-type", "cache-control", "origin", "galdezo-token", "accept", "user-agent", "accept-language", "x-forwarded-for", "referer" };
		[RestProperty]
		public List<EnvironmentRequestHeader> Headers { get; }
		public string PlatformID { get; }
		[RestProperty]
		public DevicePlatformOS Platform { get; }
		[RestProperty]
		public string Language { get; }
		[RestProperty]
		public Net.IPAddress Source { get; }
		[RestProperty]
		public Net.IPAddress Forwarded { get; }
		public Uri Url { get; }

		internal EnvironmentRequest(Net.IPAddress source, Net.IPAddress forwarded = null, ICollection<EnvironmentRequestHeader> headers = null)
		{
			Headers = new List<EnvironmentRequestHeader>();
			Source = source;
			Forwarded = forwarded;
			// Names are lower-cased only for the lookup, and kept headers keep their original
			// casing, unlike GetHeaders.
			if (headers != null)
				foreach (var header in headers)
					if (!ignoreHeaders.Contains(header.Name.ToLower()))
						Headers.Add(header);
		}

		internal EnvironmentRequest(HttpRequest request)
		{
			Headers = GetHeaders(request);
			var forwardedAddress = request.Headers.Get("X-Forwarded-For");
			Source = request.RemoteEndPoint.Address;
			if (Net.IPAddress.TryParse(forwardedAddress, out var forwarded))
				Forwarded = forwarded;
			PlatformID = GetPlatform(request, out var platform);
			Platform = platform;
			var accept = request.Headers.Get("Accept-Language")?.Trim();
			// Empty or wildcard values, and values that do not start with a tag the regex accepts
			// (such as plain "fr"), all fall back to "en-EN".
			if (!string.IsNullOrWhiteSpace(accept) && !accept.StartsWith("*"))
			{
				var match = acceptLanguage.Match(accept);
				if (match.Success && match.Groups.Count == 2)
					Language = match.Groups[1].Value;
				else
					Language = "en-EN";
			}
			else
				Language = "en-EN";
			Url = request.Url;
		}

		private static string GetPlatform(HttpRequest request, out DevicePlatformOS platform)
		{
			var comparison = StringComparison.OrdinalIgnoreCase;
			if (string.IsNullOrEmpty(request.UserAgent))
			{
				platform = DevicePlatformOS.Unknown;
				return "";
			}
			// Tests run in order and the first match wins, so a string with both "WPhone" and
			// "Windows" is WindowsPhone, one with "Android" and "Linux" is Android, and one with
			// "iPhone" and "Mac OS X" is iOS. Matched platforms return the enum name, and unknown
			// ones return an empty string.
			if (request.UserAgent.IndexOf("WPDesktop", comparison) >= 0 || request.UserAgent.IndexOf("WPhone", comparison) >= 0)
			{
				platform = DevicePlatformOS.WindowsPhone;
				return DevicePlatformOS.WindowsPhone.ToString();
			}
			if (request.UserAgent.IndexOf("Win32", comparison) >= 0 || request.UserAgent.IndexOf("Windows", comparison) >= 0 || request.UserAgent.IndexOf("Win64", comparison) >= 0)
			{
				platform = DevicePlatformOS.Windows;
				return DevicePlatformOS.Windows.ToString();
			}
			if (request.UserAgent.IndexOf("Android", comparison) >= 0)
			{
				platform = DevicePlatformOS.Android;
				return DevicePlatformOS.Android.ToString();
			}
			if (request.UserAgent.IndexOf("iPhone", comparison) >= 0 || request.UserAgent.IndexOf("iPad", comparison) >= 0 || request.UserAgent.IndexOf("iPod", comparison) >= 0)
			{
				platform = DevicePlatformOS.iOS;
				return DevicePlatformOS.iOS.ToString();
			}
			if (request.UserAgent.IndexOf("Macintosh", comparison) >= 0 || request.UserAgent.IndexOf("Mac OS X", comparison) >= 0 || request.UserAgent.IndexOf("MacOS", comparison) >= 0)
			{
				platform = DevicePlatformOS.macOS;
				return DevicePlatformOS.macOS.ToString();
			}
			if (request.UserAgent.IndexOf("Linux", comparison) >= 0 || request.UserAgent.IndexOf("X11", comparison) >= 0)
			{
				platform = DevicePlatformOS.Linux;
				return DevicePlatformOS.Linux.ToString();
			}
			platform = DevicePlatformOS.Unknown;
			return "";
		}

		private static List<EnvironmentRequestHeader> GetHeaders(HttpRequest request)
		{
			var headers = new List<EnvironmentRequestHeader>();
			foreach (var key in request.Headers.AllKeys)
			{
				var lower = key.ToLower();
				if (ignoreHeaders.Contains(lower))
					continue;
				// Every value of a repeated header becomes its own entry under the lower-cased
				// name.
				foreach (var value in request.Headers.GetValues(key))
					headers.Add(new EnvironmentRequestHeader(lower, value));
			}
			return headers;
		}
	}
}
