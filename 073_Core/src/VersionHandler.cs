/*
 * Serves a fixed JSON version description for GET requests. The static constructor builds the
 * response once from the assembly's major version, with every other version part set to zero, and
 * each request serializes that one shared object. Any failure, including a non-GET method, is sent
 * as a JSON fault with status 500, and the response is closed in every case.
 */
using System;

using Galdezo.API.Server.V2;
using static Galdezo.API.Server.V2.Version;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using Galdezo.Json;

internal class VersionHandler : Galdezo.Server.BLL.RequestHandler
{
    /// <summary>
    /// Built once in the static constructor and never changed afterwards, so all requests read the
    /// same instance.
    /// </summary>
    private static readonly Response _Response;

    static VersionHandler()
    {
        System.Version assemblyVersion = typeof( VersionHandler ).Assembly.GetName().Version;

        _Response = new Response()	{
            api = new Response.ResponseAPI()	{
                major = assemblyVersion.Major,
                minor = 0,
                revision = 0,
                version = assemblyVersion.Major + "." + 0 + "." + 0,
            },
            server = new Response.ResponseServer()	{
                major = assemblyVersion.Major,
                minor = 0,
                revision = 0,
                build = 0,
                buildType = "development",
                version = assemblyVersion.Major + "." + 0 + "." + 0,
            },
        };
        JsonSerializer.Optimize( typeof( Response ) );
    }

    internal VersionHandler( string path ) : base( path )
    {
    }

    protected override void HandleRequest( Galdezo.WebServer.HttpContext context, EnvironmentContext environment )
    {
        HttpRequest request = context.Request;
        HttpResponse response = context.Response;

        try
        {
            // These headers are added before the method check, so fault responses carry them too.
            response.Headers.Add( "Access-Control-Allow-Origin", "*" );
            response.Headers.Add( "Access-Control-Allow-Headers", "Galdezo-API-Key, Galdezo-Client-Id, Galdezo-Client-Timestamp, Galdezo-Client-Signature" );

            if( request.Method != "GET" )
            {
                // The catch block below handles this, so a non-GET request gets status 500 with a
                // fault body.
                throw new FaultException( FaultCode.UnexpectedError, "Invalid HTTP method, expected GET." );
            }

            response.ContentType = "application/json";
            JsonSerializer.ToStream( _Response, response.OutputStream );
        }
        catch( Exception e )
        {
            ResponseBase faultResponse = new ResponseBase();
            // The text from e.ToString() holds the exception type, message and stack trace, and
            // all of it goes into the response body.
            faultResponse.fault = new ResponseFault( FaultCode.UnexpectedError, e.ToString() );

            response.ContentType = "application/json";
            response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            JsonSerializer.ToStream( faultResponse, response.OutputStream );
        }
        finally
        {
            try
            {
                // Errors from Close are swallowed so the finally block never throws over the
                // result already written.
                response.Close();
            }
            catch
            {
            }
        }
    }
}
