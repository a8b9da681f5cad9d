/*
 * Writes the session cookie and offers session helpers. SetCookie builds one Set-Cookie header
 * with the session id. It adds Secure on HTTPS, and adds SameSite=None only when the user-agent
 * rules do not flag the client as mishandling that attribute. An empty id adds a past expiry so
 * the browser drops the cookie. The user-agent rules are a chain of private predicates over shared
 * compiled regular expressions. The remaining extension methods get or create a writable session
 * for a context and read, store or remove entries in the session's Data dictionary by key.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Server.BLL;
using Galdezo.WebServer;

namespace Galdezo.Server.Auth {

   public static class SessionHelper {
      public static void SetCookie( this Session session, HttpContext httpContext ) {
         // A null session maps to Guid.Empty, which produces a cookie that clears the existing
         // one.
         SetCookie( session?.ID ?? Guid.Empty, httpContext );
      }

      /// <summary>
      /// Sets a cookie in http context
      /// </summary>
      /// <param name="sessionId">GUID of session</param>
      /// <param name="httpContext">context</param>
      public static void SetCookie( Guid sessionId, HttpContext httpContext ) {
         // Starts false, so if user-agent detection throws, SameSite=None is left out.
         var isSupported = false;
         try {
            isSupported = IsCookieSupported( httpContext.Request.UserAgent );
         }
         catch { }

         try {
            // Over HTTPS with a supported agent the value is "session=<id>; SameSite=None;
            // Secure". For Guid.Empty it also gets an Expires two days in the past in RFC 1123
            // ("R") format and "; Path=/".
            httpContext.Response.Headers.Add( $"Set-Cookie",
               $"session={sessionId}{(httpContext.Request.IsSecureConnection && isSupported ? "; SameSite=None" : "")}" +
               $"{(httpContext.Request.IsSecureConnection ? "; Secure" : "")}" +
               $"{(sessionId == Guid.Empty ? "; Expires=" + DateTime.UtcNow.AddDays( -2 ).ToString( "R" ) + "; Path=/" : "")}" );
         }
         catch( Exception ex ) {
            // Failures are logged, not rethrown, so the request goes on without the cookie.
            LogManager.Write( LogLevel.Error, "Failed to set cookie", ex );
         }
      }

      /// <summary>
      /// Built once, case-insensitive and compiled; shared by all the user-agent predicates below.
      /// </summary>
      private static readonly Regex RegexUasIOS = new Regex( @"(CPU (iPhone )?OS|iPhone; CPU) ([0-9]{1,2})[_\.]([0-9]{1,2})(?:[_\.]([0-9]{1,2}))?", RegexOptions.IgnoreCase | RegexOptions.Compiled );
      private static readonly Regex RegexUasMacOSX = new Regex( @"Version\/(10|[4-7])(?:\.[0-9])(?:\.[0-9])? Mobile(?:\/\S+)? Safari\/", RegexOptions.IgnoreCase | RegexOptions.Compiled );
      private static readonly Regex RegexUasSafariBase = new Regex( @"Version/[.0-9]* (Mobile/[.0-9A-Za-z]+ )?Safari", RegexOptions.IgnoreCase | RegexOptions.Compiled );
      private static readonly Regex RegexUasMacEmbedded = new Regex( @"(?:^|\d\.\d |[\d\.]+\/|x11; U; )Mozilla\/[1-5]", RegexOptions.IgnoreCase | RegexOptions.Compiled );
      private static readonly Regex RegexUasChromeBase = new Regex( @"Chrome/[.0-9]* (Mobile )?Safari", RegexOptions.IgnoreCase | RegexOptions.Compiled );
      private static readonly Regex RegexUasChromium = new Regex( @"Chrom(?:e|ium)\/(?>[0-9]+)(?:\.[0-9]+)*", RegexOptions.IgnoreCase | RegexOptions.Compiled );
      private static readonly Regex RegexUasUCBrowser = new Regex( @"Version\/(?>[0-9]+)(?:\.[0-9]+)*", RegexOptions.IgnoreCase | RegexOptions.Compiled );
      private static readonly Regex RegexUasUCBrowserVersion = new Regex( @"BlackBerry[\w]*/(?>[0-9]+)(?:\.[0-9]+)*", RegexOptions.IgnoreCase | RegexOptions.Compiled );

      private static bool IsCookieSupported( string userAgent ) {
         return !IsCookieUnsupported( userAgent );
      }

      /// <summary>
      /// An agent is unsupported if it is on the blacklist or its version range drops unrecognized
      /// SameSite values.
      /// </summary>
      private static bool IsCookieUnsupported( string userAgent ) {
         return IsBlackListed( userAgent ) || DropsUnrecognizedSameSite( userAgent );
      }

      /// <summary>
      /// iOS 12 is blacklisted outright; macOS 10.14 only when the agent is also Safari or an
      /// embedded Mac browser.
      /// </summary>
      private static bool IsBlackListed( string userAgent ) {
         if( HasIOSVersion( 12, userAgent ) )
            return true;
         if( !HasMacOSXVersion( 10, 14, userAgent ) )
            return false;
         return IsSafari( userAgent ) || IsMacEmbeddedBrowser( userAgent );
      }

      /// <summary>
      /// UC Browser counts as dropping SameSite below 12.13.2; otherwise Chromium versions 51
      /// through 66 inclusive do.
      /// </summary>
      private static bool DropsUnrecognizedSameSite( string userAgent ) {
         if( IsUCBrowser( userAgent ) )
            return !HasUCBrowserVersion( 12, 13, 2, userAgent );
         return IsChromiumBased( userAgent ) && HasChromiumVersion( 51, userAgent ) && !HasChromiumVersion( 67, userAgent );
      }

      /// <summary>
      /// The parameter receives the full user agent; the version must equal number exactly, and a
      /// Convert failure propagates to SetCookie's catch.
      /// </summary>
      private static bool HasIOSVersion( int number, string layoutEngineVersion ) {
         Match match = RegexUasIOS.Match( layoutEngineVersion );
         if( match.Success ) {
            return Convert.ToInt32( match.Groups[1].Value ) == number;
         }
         return false;
      }

      /// <summary>
      /// Both major and minor must match exactly; any other version gives false.
      /// </summary>
      private static bool HasMacOSXVersion( int major, int minor, string userAgent ) {
         Match match = RegexUasMacOSX.Match( userAgent );
         if( match.Success && Convert.ToInt32( match.Groups[1].Value ) == major ) {
            return Convert.ToInt32( match.Groups[2].Value ) == minor;
         }
         return false;
      }

      private static bool IsSafari( string userAgent ) {
         // Agents that also match the Chrome pattern are excluded, so Chrome is not counted as
         // Safari.
         return RegexUasSafariBase.IsMatch( userAgent ) && !IsChromiumBased( userAgent );
      }

      private static bool IsMacEmbeddedBrowser( string userAgent ) {
         return RegexUasMacEmbedded.IsMatch( userAgent );
      }

      private static bool IsChromiumBased( string userAgent ) {
         return RegexUasChromeBase.IsMatch( userAgent );
      }

      /// <summary>
      /// The threshold is inclusive: with version 60, the check against 51 is true and against 67
      /// is false, so DropsUnrecognizedSameSite reports true.
      /// </summary>
      private static bool HasChromiumVersion( int major, string userAgent ) {
         Match match = RegexUasChromium.Match( userAgent );
         if( match.Success ) {
            return Convert.ToInt32( match.Groups[1].Value ) >= major;
         }
         return false;
      }

      private static bool IsUCBrowser( string userAgent ) {
         return RegexUasUCBrowser.IsMatch( userAgent );
      }

      /// <summary>
      /// Compares major, then minor, then build: against 12.13.2, version 12.13.2 gives true,
      /// 12.12.9 gives false and 13.0.0 gives true.
      /// </summary>
      private static bool HasUCBrowserVersion( int major, int minor, int build, string userAgent ) {
         Match match = RegexUasUCBrowserVersion.Match( userAgent );
         if( !match.Success ) {
            return false;
         }

         int majorVersion = Convert.ToInt32( match.Groups[1].Value );
         int minorVersion = Convert.ToInt32( match.Groups[2].Value );
         int buildVersion = Convert.ToInt32( match.Groups[3].Value );
         if( majorVersion != major ) {
            return majorVersion > major;
         }

         return minorVersion != minor ? minorVersion > minor : buildVersion >= build;
      }

      /// <summary>
      /// Gets instance <see cref="Session"/> 
      /// </summary>
      /// <param name="context">The <see cref="EnvironmentContext"/> to be used</param>
      /// <param name="writable">Indicates that instance <see cref="Session"/> must be readwrite state.</param>
      /// <returns>Instance <see cref="Session"/></returns>
      public static Session GetOrCreateSession( this EnvironmentContext context, bool writable = false ) {
         // With no session a new Web session is created; a non-writable one is re-read fresh with
         // read-write access; a writable one is returned as is.
         Session session = context.Session;
         Zone zone = context.Zone;
         if( session == null ) // Session could not detected by sessionId
            session = zone.Sessions.Create( zone, EnvironmentType.Web ); // Create new session
         else if( session.ObjectState != DataObjectState.Writable ) // Re-read session in readwrite state
            session = zone.Sessions.Get( session.ID, CacheBehavior.Fresh, CacheAccess.ReadWrite );
         return session;
      }

      /// <summary>
      /// Returns null when the key is missing or holds a different type; with create, a new T is
      /// stored under the key, replacing an entry of another type.
      /// </summary>
      public static T GetDataObject<T>( this Session session, string id, bool create = false ) where T : class, new() {
         T result = session.Data.TryGetValue( id, out object value ) ? value as T : null;
         if( result == null && create )
            session.Data[id] = result = new T();
         return result;
      }

      public static void SetDataObject( this Session session, string id, object dataObject ) {
         // Replaces any existing entry under the same key.
         session.Data[id] = dataObject;
      }

      public static void RemoveDataObject( this Session session, string id ) {
         session.Data.Remove( id );
      }
   }
}
