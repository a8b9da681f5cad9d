/*
 * Answers /api/version with a JSON document describing the API and server versions. The response
 * object is built once in the static constructor from the major version of the assembly that
 * contains Service. Every request serializes that same object, so the reply never changes while
 * the process runs.
 */
using Galdezo.Json;
using Galdezo.WebServer;
using System;
using System.Net;
using System.Threading.Tasks;

class VersionRequestHandler : RequestHandlerAsync {
    [JsonObject( MemberSerialization = MemberSerialization.OptOut )]
    class VersionResponse {
        public ApiVersionResponse api;
        public ServerVersionResponse server;
    }
    [JsonObject( MemberSerialization = MemberSerialization.OptOut )]
    class ApiVersionResponse {
        public int major;
        public int minor;
        public int revision;
        public string version;
    }
    [JsonObject( MemberSerialization = MemberSerialization.OptOut )]
    class ServerVersionResponse {
        public int major;
        public int minor;
        public int revision;
        public int build;
        public string buildType;
        public string version;
    }

    static readonly VersionResponse _info = null;

    static VersionRequestHandler() {
        var satellite = typeof( Galdezo.Satellite.Service ).Assembly.GetName().Version;

        // Only the major number is taken from the assembly; every other field is fixed. For
        // example, a major of 4 gives an API version of "4.0.0" and a server version of
        // "4.0.0-r0-rolling".
        _info = new VersionResponse {
            api = new ApiVersionResponse {
                major = satellite.Major,
                minor = 0,
                revision = 0,
                version = $"{satellite.Major}.0.0"
            },

            server = new ServerVersionResponse {
                major = satellite.Major,
                minor = 0,
                revision = 0,
                build = 0,
                buildType = "rolling",
                version = $"{satellite.Major}.0.0-r0-rolling"
            }
        };

        JsonSerializer.Optimize( typeof( VersionResponse ) );
    }

    internal VersionRequestHandler( string path )
        : base( path ) {
    }

    protected override Task HandleRequestAsync( HttpContext context ) {
        var r = context.Response;

        try {
            // Allows browser pages from any origin to read the response.
            r.Headers.Add( "Access-Control-Allow-Origin", "*" );
            r.Headers.Add( "X-Api-Version", "1.0" );

            r.ContentType = "application/json";

            // The returned task completes once the JSON has been written to the response stream.
            return JsonSerializer.ToStreamAsync( _info, r.OutputStream );
        } catch( Exception ) {
            // If setting up the response throws, the reply becomes a 500 with a JSON content type
            // and an empty body.
            r.ContentType = "application/json";
            r.StatusCode = HttpStatusCode.InternalServerError;

            return Task.CompletedTask;
        }
    }
}
