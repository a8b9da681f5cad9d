/*
 * Sets up the Satellite's HTTP listener. It registers a version endpoint, every plugin request
 * handler that has a public parameterless constructor, an Unsupported handler, and a default
 * handler serving the UI from a directory or a zip. Around each request it attaches a disposable
 * scope to the request's session and disposes it at the end. Sessions are looked up for every
 * method except POST.
 */
using Galdezo.Common;
using Galdezo.Logger;
using Galdezo.Satellite.BLL;
using Galdezo.WebServer;
using System.Reflection;
using System;

class SatelliteListener : Galdezo.WebServer.Listener {
    internal SatelliteListener()
        : base() {
    }

    internal void RegisterHandlers() {
        RegisterHandler( new VersionRequestHandler( "/api/version" ) );

        // A plugin class whose construction throws is logged and skipped, so one faulty plugin
        // does not stop the others from registering.
        foreach( var c in PluginSystem.GetClasses( typeof( RequestHandlerAsync ) ) ) {
            var ci = c.GetConstructor(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance,
                null,
                new Type[] { },
                null
            );

            if( ci == null )
                continue;

            try {
                RegisterHandler( ci.Invoke( new object[] { } ) as RequestHandlerAsync );
            } catch( Exception ex ) {
                LogManager.Write( LogLevel.Error, "Could not register handler for class {0}: {1}", c.FullName, ex.ToString() );
            }
        }

        // Registered after all plugin handlers.
        RegisterHandler( new Unsupported() );

        string zipPath = System.IO.Path.Combine( Galdezo.Satellite.Config.Configuration.UIPath, "content.zip" );
        string dirPath = System.IO.Path.Combine( Galdezo.Satellite.Config.Configuration.UIPath, "content" );

        bool foundZip = System.IO.File.Exists( zipPath );
        bool foundDir = System.IO.Directory.Exists( dirPath );

        // A content directory takes precedence over content.zip. The /hardware route is added only
        // in the zip case, and only if that directory exists.
        if( foundDir ) {
            LogManager.Write( LogLevel.Info, "UI found at {0}.", dirPath );
            SetDefaultHandler( new Galdezo.WebServer.RequestContentHandler( "/", dirPath ) );
        } else if( foundZip ) {
            LogManager.Write( LogLevel.Info, "UI found at {0}.", zipPath );
            SetDefaultHandler( new Galdezo.WebServer.RequestZipContentHandler( "/", zipPath ) );

            var contentPath = System.IO.Path.Combine( Galdezo.Satellite.Config.Configuration.UIPath, "hardware" );
            if( System.IO.Directory.Exists( contentPath ) )
                RegisterHandler( new Galdezo.WebServer.RequestContentHandler( "/hardware", contentPath ) );
        } else
            LogManager.Write( LogLevel.Warning, "Interface not found in path {0}.", dirPath );
    }

    protected override void BeginRequest( HttpContext context ) {
        base.BeginRequest( context );

        var session = ( context.Session as EnvironmentContext );
        if( session == null )
            return;

        // The scope is created only when a session was found; EndRequest disposes it and clears it
        // before the base class finishes the request.
        session.Scope = new EnvironmentScope( session );
    }

    protected override void EndRequest( HttpContext context ) {
        var session = ( context.Session as EnvironmentContext );
        if( session != null && session.Scope != null ) {
            session.Scope.Dispose();
            session.Scope = null;
        }

        base.EndRequest( context );
    }

    public override object GetSession( HttpContext context, RequestHandlerAsync h ) {
        EnvironmentContext session = null;

        // POST requests never get a session here; they return null without touching the database.
        if( context.Request.Method.Equals( "POST", StringComparison.OrdinalIgnoreCase ) )
            return session;

        try {
            session = EnvironmentContext.Get( context.Request );
        } catch( GaldezoException ) {
            // GaldezoException is passed on to the caller. Any other failure is logged and leaves
            // the session null, so the request goes on without one.
            throw;
        } catch( Exception ex ) {
            LogManager.Write( LogLevel.Error, "Could not get user's session from database", ex );
        }

        return session;
    }
}
