/*
 * Routes SAML2 requests whose path carries an identity provider GUID to the sign-on, test logout
 * or metadata handler for that provider. Match first screens paths by length and by fixed text at
 * fixed offsets. HandleRequest then reads the GUID, loads the provider from the request zone and
 * dispatches on the text that follows. Failures along the way are thrown as RestExceptions, and
 * one catch block turns them into an error page.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.Auth;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using RequestHandler = Galdezo.Server.BLL.RequestHandler;

namespace Galdezo.Server.IdentityProvider.Saml2
{
	public class Router : RequestHandler
	{
		public override bool Dynamic
		{
			get { return true; }
		}

		public Router() : base( "saml2" )
		{
			SessionCookie = true;
			SessionCacheBehavior = Cache.CacheBehavior.Valid;
			SLO.RegisterLogoutHandler( SingleLogoutHelper.GetLogoutActions );
		}

		/// <summary>
		/// Accepts only paths of at least 48 characters whose first five characters equal "saml2"
		/// and whose characters 41 to 47 equal "/wc-4.3", ignoring case. Only five and seven
		/// characters of the two literals are compared, so any text may sit at index 5 through 40,
		/// where the GUID is expected.
		/// </summary>
		public override bool Match( string path )
		{
			if ( path.Length < 48 )
			{
				return false;
			}

			if ( string.Compare( "saml2/", 0, path, 0, 5, StringComparison.OrdinalIgnoreCase ) != 0 )
			{
				return false;
			}

			if ( string.Compare( "/wc-4.3.9.dll", 0, path, 41, 7, StringComparison.OrdinalIgnoreCase ) != 0 )
			{
				return false;
			}

			return true;
		}

		protected override void HandleRequest( HttpContext httpContext, EnvironmentContext context )
		{
			HttpRequest request = httpContext.Request;
			HttpResponse response = httpContext.Response;

			try
			{
				Zone zone = context?.Zone;
				if ( zone is null )
				{
					throw new RestException( HttpStatusCode.BadRequest, "Bad Request", "Missing zone" );
				}

				string path = Uri.UnescapeDataString( request.Url.AbsolutePath );
				Guid idpId = Guid.Empty;
				// Characters 5 through 40 of the unescaped path must parse as a non-empty GUID
				// naming the identity provider.
				if ( !Guid.TryParse( path.Substring( 5, 36 ), out idpId ) || idpId == Guid.Empty )
				{
					throw new RestException( HttpStatusCode.BadRequest, "Bad Request", "Missing zone" );
				}

				using ( EnvironmentScope scope = new EnvironmentScope( context.Elevated ) )
				{
					Provider provider = zone.IdentityProviders.Get( idpId, Cache.CacheBehavior.Valid, Cache.CacheAccess.ReadWrite ) as Provider;
					if ( provider is null )
					{
						throw new RestException( HttpStatusCode.BadRequest, "Bad Request", "Missing zone" );
					}

					if ( !provider.Enabled )
					{
						throw new RestException( HttpStatusCode.BadRequest, "Sso Forbidden", "You are not allowed to access this provider" );
					}

					// Everything from index 48 on selects the service. An empty remainder and any
					// unlisted text are rejected with different messages, and the latter echoes
					// the text back under "service".
					string resource = path.Substring( 48 );
					switch ( resource )
					{
						case "/wc-4.3.9.dll":
							LogManager.Write( LogLevel.Trace, "Saml2.Router: Handle SLO service" );
							SsoHandler.HandleSsoRequest( httpContext, context, provider );
							break;
						case "/wc-4.3.9.dll/test":
							LogManager.Write( LogLevel.Trace, "Saml2.Router: Handle test SLO service" );
							SingleLogoutHelper.HandleSloRequest( httpContext, context, provider );
							break;
						case "/wc-4.3.9.dll/metadata":
							LogManager.Write( LogLevel.Trace, "Saml2.Router: Handle metadata service" );
							MetadataService.HandleRequest( httpContext, context, provider );
							break;
						case "":
							throw new RestException( HttpStatusCode.BadRequest, "Missing Service", "You must request a service" );
						default:
							throw new RestException( HttpStatusCode.BadRequest, "Unknown Service", "This service does not exist", new Dictionary<string, object>
							{
								{ "service", resource }
							} );
					}
				}
			}
			catch ( Exception ex )
			{
				// Any exception, including the RestExceptions above, is logged as a warning and
				// rendered with ShowErrorPage, so no error leaves this method.
				LogManager.Write( LogLevel.Warning, ex );
				ShowErrorPage( httpContext, ex );
			}
		}
	}
}
