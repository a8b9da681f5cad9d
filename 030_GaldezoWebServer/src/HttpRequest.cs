/*
 * Defines the abstract request surface a server implementation supplies, plus a static user-agent
 * check behind SupportSameSiteCookies. The check runs the user-agent string through precompiled
 * case-insensitive regexes in two groups: iOS/macOS version captures paired with Safari or
 * embedded-browser matches, and UC Browser or Chromium version ranges. Derived classes must supply
 * the abstract members, while the virtual ones return null or false, or throw
 * NotImplementedException, until overridden. Both progress events keep their handlers in private
 * fields updated by a lock-free compare-and-swap loop.
 */
using static Galdezo.Common.AsyncEvents;
using static Galdezo.Common.MonitorStream;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Galdezo.WebServer
{
	public abstract class HttpRequest
	{
		#region Static

		/// <summary>
		/// Patterns come from StringTable by key and are compiled once per process, then shared by
		/// every instance and thread, which is fine because Regex matching is thread-safe.
		/// </summary>
		private static readonly Regex IosVersionRegex = new Regex(StringTable.kn("", 60945), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		private static readonly Regex MacOsVersionRegex = new Regex(StringTable.kn("", 58870), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		private static readonly Regex SafariRegex = new Regex(StringTable.kn("", 58147), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		private static readonly Regex MacEmbeddedBrowserRegex = new Regex(StringTable.kn("", 59697), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		private static readonly Regex ChromiumRegex = new Regex(StringTable.kn("", 59954), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		private static readonly Regex ChromiumVersionRegex = new Regex(StringTable.kn("", 57791), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		private static readonly Regex UcBrowserRegex = new Regex(StringTable.kn("", 58790), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		private static readonly Regex UcBrowserVersionRegex = new Regex(StringTable.kn("", 62893), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		/// <summary>
		/// A null, empty or whitespace-only agent is never treated as disallowing, so
		/// SupportSameSiteCookies is true for it.
		/// </summary>
		private static bool DisallowsSameSiteNone(String userAgent)
		{
			if (string.IsNullOrWhiteSpace(userAgent))
				return false;
			return HasWebKitSameSiteBug(userAgent) || DropsUnrecognizedSameSiteCookies(userAgent);
		}

		private static bool HasWebKitSameSiteBug(String userAgent)
		{
			// True when the iOS capture equals 12, or when the macOS capture is exactly 10.14 and
			// the agent also passes the Safari or embedded-browser test; a 10.15 capture fails the
			// minor check and gives false.
			return IsIosVersion(12, userAgent) || (IsMacOsVersion(10, 14, userAgent) && (IsSafari(userAgent) || IsMacEmbeddedBrowser(userAgent)));
		}

		private static bool DropsUnrecognizedSameSiteCookies(String userAgent)
		{
			// UC Browser is tested first, so an agent matching both the UC and the Chromium
			// patterns is judged only by its UC version.
			if (IsUcBrowser(userAgent))
			{
				// Versions below 12.13.2 give true: 12.13.1 gives true, while 12.14.0 or 13.0.0
				// give false; an agent whose version pattern does not match also gives true.
				return !IsUcBrowserVersionAtLeast(12, 13, 2, userAgent);
			}

			if (IsChromiumBased(userAgent))
			{
				// Only the half-open range 51 ≤ major < 67 gives true: 60 gives true, while 50 or
				// 67 give false; with no version match both calls fail and the result is false.
				return IsChromiumVersionAtLeast(51, userAgent) && !IsChromiumVersionAtLeast(67, userAgent);
			}

			return false;
		}

		private static bool IsIosVersion(int major, String userAgent)
		{
			System.Text.RegularExpressions.Match match = IosVersionRegex.Match(userAgent);
			return match.Success && Convert.ToInt32(match.Groups[1].Value) == major;
		}

		private static bool IsMacOsVersion(int major, int minor, String userAgent)
		{
			System.Text.RegularExpressions.Match match = MacOsVersionRegex.Match(userAgent);
			if (match.Success && Convert.ToInt32(match.Groups[1].Value) == major)
			{
				return Convert.ToInt32(match.Groups[2].Value) == minor;
			}

			return false;
		}

		private static bool IsSafari(String userAgent)
		{
			// Chromium-based agents are excluded, so an agent matching both patterns is not
			// treated as Safari.
			return SafariRegex.IsMatch(userAgent) && !IsChromiumBased(userAgent);
		}

		private static bool IsMacEmbeddedBrowser(String userAgent)
		{
			return MacEmbeddedBrowserRegex.IsMatch(userAgent);
		}

		private static bool IsChromiumBased(String userAgent)
		{
			return ChromiumRegex.IsMatch(userAgent);
		}

		private static bool IsChromiumVersionAtLeast(int major, String userAgent)
		{
			System.Text.RegularExpressions.Match match = ChromiumVersionRegex.Match(userAgent);
			return match.Success && Convert.ToInt32(match.Groups[1].Value) >= major;
		}

		private static bool IsUcBrowser(String userAgent)
		{
			return UcBrowserRegex.IsMatch(userAgent);
		}

		private static bool IsUcBrowserVersionAtLeast(int major, int minor, int build, String userAgent)
		{
			System.Text.RegularExpressions.Match match = UcBrowserVersionRegex.Match(userAgent);
			if (!match.Success)
				return false;
			int majorVersion = Convert.ToInt32(match.Groups[1].Value);
			int minorVersion = Convert.ToInt32(match.Groups[2].Value);
			int buildVersion = Convert.ToInt32(match.Groups[3].Value);
			// The first part that differs decides the result, so the build number counts only when
			// major and minor are equal.
			if (majorVersion != major)
				return majorVersion > major;
			if (minorVersion != minor)
				return minorVersion > minor;
			return buildVersion >= build;
		}

		#endregion

		public abstract String Method { get; }
		public abstract Uri Url { get; }
		public abstract String RawUrl { get; }
		public abstract NameValueCollection Headers { get; }
		public abstract NameValueCollection QueryString { get; }
		public abstract Stream InputStream { get; }
		public abstract Boolean IsSecureConnection { get; }
		public virtual CookieCollection Cookies { get { return null; } }
		public virtual String UserAgent { get { return null; } }
		public virtual IPEndPoint RemoteEndPoint { get { return null; } }

		/// <summary>
		/// Unless a derived class overrides them, these getters throw, so callers holding the
		/// abstract type cannot rely on them.
		/// </summary>
		public virtual Boolean IsLocal { get { throw new NotImplementedException(); } }
		public virtual Uri UrlReferrer { get { throw new NotImplementedException(); } }
		public virtual Boolean HasEntityBody { get { throw new NotImplementedException(); } }
		public virtual Int64 ContentLength64 { get { throw new NotImplementedException(); } }
		public virtual Encoding ContentEncoding { get { throw new NotImplementedException(); } }
		/// <summary>
		/// Reads a header by a fixed key through the Headers indexer, which returns null when that
		/// header is absent.
		/// </summary>
		public virtual String ContentType { get { return Headers[StringTable.kn("", 58418)]; } }

		public virtual Boolean IsWebSocketRequest { get { return false; } }

		/// <summary>
		/// Recomputed on every read, running the regex checks against UserAgent each time with no
		/// caching.
		/// </summary>
		public Boolean SupportSameSiteCookies => DisallowsSameSiteNone(UserAgent) == false; // /!\ Negation of DisallowsSameSiteNone
		public virtual event ProgressEventHandler ReadProgressChanged
		{
			add
			{
				// Combine the handler into a snapshot and publish it only if the field still holds
				// that snapshot; if another thread changed it in between, retry so no concurrent
				// add or remove is lost.
				ProgressEventHandler original, update;
				do
				{
					original = readProgressChanged;
					update = (ProgressEventHandler)Delegate.Combine(original, value);
				} while (!ReferenceEquals(original, Interlocked.CompareExchange(ref readProgressChanged, update, original)));
			}

			remove
			{
				ProgressEventHandler original, update;
				do
				{
					original = readProgressChanged;
					// Delegate.Remove returns null once the last handler is gone, which leaves the
					// field as it was before any subscription.
					update = (ProgressEventHandler)Delegate.Remove(original, value);
				} while (!ReferenceEquals(original, Interlocked.CompareExchange(ref readProgressChanged, update, original)));
			}
		}

		public virtual event AsyncEventHandler<ProgressEventArgs> ReadProgressChangedAsync
		{
			add
			{
				AsyncEventHandler<ProgressEventArgs> original, update;
				do
				{
					original = readProgressChangedAsync;
					update = (AsyncEventHandler<ProgressEventArgs>)Delegate.Combine(original, value);
				} while (!ReferenceEquals(original, Interlocked.CompareExchange(ref readProgressChangedAsync, update, original)));
			}
			remove
			{
				AsyncEventHandler<ProgressEventArgs> original, update;
				do
				{
					original = readProgressChangedAsync;
					update = (AsyncEventHandler<ProgressEventArgs>)Delegate.Remove(original, value);
				} while (!ReferenceEquals(original, Interlocked.CompareExchange(ref readProgressChangedAsync, update, original)));
			}
		}

		private AsyncEventHandler<ProgressEventArgs> readProgressChangedAsync;
		private ProgressEventHandler readProgressChanged;
	}
}
