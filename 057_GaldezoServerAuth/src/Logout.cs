/*
 * Handles logout requests over HTTP. It answers CORS preflight, accepts only POST, and finds the
 * session from the environment context or from a refresh token in the JSON body. It records a
 * logoff event, then downgrades and commits Web sessions and deletes any other session. An
 * optional redirect_uri is cut down to path and query when it has the request's scheme, host and
 * port, and is rejected if it still points outside the application. Errors become a JSON OAuth2
 * error with status 500, and the response is closed on every path.
 */
using System;
using System.Net;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;

using HttpContext = Galdezo.WebServer.HttpContext;
using HttpRequest = Galdezo.WebServer.HttpRequest;
using HttpResponse = Galdezo.WebServer.HttpResponse;

namespace Galdezo.Server.Auth {

   public class Logout : BLL.RequestHandler {

      public Logout()
         : base( "Access forbidden" ) {
         SessionCookie = true;
      }

      protected override void HandleRequest( HttpContext httpContext, EnvironmentContext context ) {
         HttpRequest  request  = httpContext.Request;
         HttpResponse response = httpContext.Response;

         try {
            // CORS headers are added before any checks, so preflight, success and error responses
            // all carry them.
            response.Headers.Add( HttpHeaders.AccessControlAllowOrigin,      HttpHeaders.AccessControlAllowOriginAll );
            response.Headers.Add( HttpHeaders.AccessControlAllowHeaders,     HttpHeaders.AccessControlAllowHeadersAll );
            response.Headers.Add( HttpHeaders.AccessControlAllowAccessToken, HttpHeaders.AccessControlAllowAccessTokenAll );

            // Preflight returns 200 with an empty body; the finally block still closes the
            // response.
            if( request.Method.Equals( "OPTIONS", StringComparison.OrdinalIgnoreCase ) ) {
               response.StatusCode = HttpStatusCode.OK;
               return;
            }

            // This comparison is case-sensitive, unlike the OPTIONS check, so a lower-case "post"
            // is rejected here.
            if( request.Method != "POST" )
               throw new OAuth2InvalidRequestException( "POST request method expected" );

            Session session = context?.Session;
            // Without a zone in the context, the zone is looked up by request host and the cache
            // is bypassed.
            Zone    zone    = context?.Zone ?? BLL.Database.System.Zones.Resolve( request.Url.Host, CacheBehavior.Bypass, CacheAccess.Read );
            if( zone == null )
               throw new OAuth2Exception( "Server Error", "Zone not found" );

            // The body is parsed even when the context already has a session, because redirect_uri
            // comes from it; req may be null.
            Request  req  = JsonSerializer.FromStream<Request>( request.InputStream );

            if( session == null ) {
               if( req == null || string.IsNullOrWhiteSpace( req.refresh_token ) )
                  throw new OAuth2MissingParameterException( "refresh_token" );

               // The refresh token's ID claim is parsed as the session Guid; an unparsable token
               // or claim throws and ends in the 500 error response.
               JsonWebToken jws = zone.Tokens.ParseJws( req.refresh_token );
               session = zone.Sessions.Get( Guid.Parse( jws.Claims[ClaimTypes.ID].ToString() ) );
            }

            // A session of type Unknown is treated the same as a missing one.
            if( session == null || session.Type == EntityType.Unknown )
               throw new Exception( "Session not found" );

            response.ContentType = "application/json";

            // Event logging and session changes run under the system environment; the scope is
            // disposed before the catch block runs.
            using( new EnvironmentScope( EnvironmentContext.System ) ) {
               zone.Events.Add( BLL.Database.ServerID, session.Identity, EventType.UserLogoff, EventStatus.Success );

               if( session != null ) {
                  if( session.Environment == EnvironmentType.Web ) {
                     if( session.Type != EntityType.Unknown ) {
                        // A read-only cached instance is re-read fresh with read-write access, so
                        // that Downgrade and Commit act on the stored session and not the cached
                        // copy.
                        Session writableSession = session.ObjectState == DataObjectState.ReadOnly
                           ? zone.Sessions.Get( session.ID, CacheBehavior.Fresh, CacheAccess.ReadWrite ) // wykorzystuję get do true read, inaczej session bymo nadal ej postaci z cachea
                           : session;
                        writableSession.Downgrade();
                        writableSession.Commit();
                     }
                  }
                  else {
                     session.Delete();
                  }
               }

               // wyliczenie url powrotnego
               String redirectUrl = ( req == null || string.IsNullOrWhiteSpace( req.redirect_uri ) ) ? null : req.redirect_uri;
               if( redirectUrl != null ) {
                  // jeżeli względem bieżącej i podany domena jest taka sama wtedy skracamy do parametrów łacznie z nazwą strony
                  Boolean bOpen = !Uri.IsWellFormedUriString( redirectUrl, UriKind.Relative );
                  // A redirect with the same scheme, host and port as the request is reduced to
                  // its escaped path and query, e.g. "/page?x=1"; relative input is left
                  // unchanged.
                  Boolean bUriOKToChange = bOpen && string.Equals(
                     new Uri( redirectUrl ).GetComponents( ( UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort ), UriFormat.Unescaped ),
                     request.Url.GetComponents( ( UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort ), UriFormat.Unescaped )
                  );
                  if( bUriOKToChange ) redirectUrl = new Uri( redirectUrl ).GetComponents( UriComponents.PathAndQuery, UriFormat.UriEscaped ).ToString();

                  // After reduction the target must be relative and must not start with "/../" or
                  // "//", otherwise the logout fails.
                  if( !Uri.IsWellFormedUriString( redirectUrl, UriKind.Relative ) // jeżeli dalej jest bezwzględna to błąd - > nie może wychodzić poza aplikację
                     || redirectUrl.StartsWith( "/../" ) // co do zasady powrót w hierarchie folderów jest niemiły
                     || redirectUrl.StartsWith( "//" ) // adres bez schematu ("//host/...") prowadzi do innego serwera
                     ) {
                     throw new Exception( "Referring URL cannot point to other application!" );
                  }
               }
               // url is null when no redirect_uri was sent.
               Response respTemp = new Response() {
                  url = redirectUrl
               };

               JsonSerializer.ToStream( respTemp, response.OutputStream );
            }
         }
         catch( Exception ex ) {
            // Every failure, including a missing parameter or wrong method, is reported with
            // status 500.
            var error = new OAuth2Error( ex );
            response.ContentType = "application/json";
            response.StatusCode = HttpStatusCode.InternalServerError;
            JsonSerializer.ToStream( error, response.OutputStream );
         }
         finally {
            // Exceptions from Close are swallowed because nothing more can be sent at this point.
            try {
               response.Close();
            }
            catch {
               //nie ważne już za spóźnione na wyjątek
            }
         }
      }

      /// <summary>
      /// Request body; opt-in serialization binds only the fields marked with JsonProperty.
      /// </summary>
      [JsonObject( MemberSerialization = MemberSerialization.OptIn )]
      public class Request {
         [JsonProperty( Required = true )]
         public string refresh_token;

         [JsonProperty]
         public string redirect_uri;
      }

      /// <summary>
      /// Success body; url carries the checked redirect target or null.
      /// </summary>
      [JsonObject( MemberSerialization = MemberSerialization.OptIn )]
      public class Response {
         [JsonProperty( Required = true )]
         public string url;
      }
   }
}
