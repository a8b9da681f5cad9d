/*
 * Runs the Satellite as a Windows service, or as a console program when started interactively.
 * OnStart creates a manual-reset wait handle and starts a worker thread, so the service control
 * manager is not blocked. The thread loads configuration, sets up file logging, data and content
 * directories, plugins, the database, optional content replication and the HTTP listener, in that
 * order. Any failed step logs a critical message and ends the thread. Otherwise it waits on the
 * handle, truncating the database journal hourly until OnStop signals it. OnStop then stops the
 * listener, sets the handle, stops the replicator and joins the thread.
 */
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Satellite.BLL;
using Galdezo.Satellite.Config;
using Galdezo.WebServer;
using static Galdezo.WebServer.RequestSecurity;
using System;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Galdezo.Satellite {
    public class Service : ServiceBase {
        public Service() {
            InitializeComponent();
        }

        private static Thread _th = null;
        private static EventWaitHandle _wh = null;
        private static SatelliteListener _listener;
        private IContainer components;

        private static void Main( string[] args ) {
            var service = new Service();

            if( Environment.UserInteractive ) {
                // Interactive runs register an extra Info-level log target before starting, then
                // drive OnStart and OnStop directly instead of through the service control
                // manager.
                LogManager.Add( LogLevel.Info, true, true );
                service.OnStart( args );
                while( true ) {
                    var key = Console.ReadKey( true );
                    // Enter only echoes a line break; Escape (27) ends the loop and runs the
                    // normal stop path.
                    if( key.KeyChar == '\r' )
                        Console.WriteLine();

                    if( key.KeyChar == 27 )
                        break;
                }
                service.OnStop();
            } else {
                Run( service );
            }
        }

        private void ThreadMain() {
            // increase connectionlimit.
            const int connections = 32;
            // Raises the limit on concurrent outbound connections per endpoint that
            // ServicePointManager allows.
            ServicePointManager.DefaultConnectionLimit = connections;

            // Tries to add TLS 1.3 together with 1.1 and 1.2. If the runtime rejects that value,
            // it retries without 1.3, and if that also fails the existing protocols stay as they
            // are. The |= keeps any protocols already enabled.
            const SecurityProtocolType tls13 = SecurityProtocolType.Tls13;
            try {
                ServicePointManager.SecurityProtocol |= tls13 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            } catch( NotSupportedException ) {
                try {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                } catch( NotSupportedException ) {
                }
            }

            // The entry assembly's file version info supplies the description and product name
            // used in the log messages below.
            var v = FileVersionInfo.GetVersionInfo( Assembly.GetEntryAssembly().Location );
            LogManager.Write( LogLevel.Info, "{0} is starting up...", v.FileDescription );
            LogManager.Write( LogLevel.Info, "Reading configuration..." );
            try {
                // A failure here ends the thread before file logging exists, so the error reaches
                // only the log targets already registered.
                Configuration.Load( "Galdezo.Satellite.cfg" );
            } catch( Exception ex ) {
                LogManager.Write( LogLevel.Critical, "Could not load configuration: {0}", ex.ToString() );
                return;
            }

            LogManager.Write( LogLevel.Info, "Initializing logging..." );
            // The configured level is applied before the file target is added, so the file starts
            // out with that level.
            LogManager.Set( Configuration.Logging.Level );

            try {
                var path = Path.GetDirectoryName( Configuration.Logging.Path );
                LogManager.Write( LogLevel.Info, "Adding logging file at {0}.", Configuration.Logging.Path );
                // Creates the log file's directory if it is missing; adding the file target into a
                // directory that does not exist would fail.
                if( !Directory.Exists( path ) )
                    Directory.CreateDirectory( path );
                
                LogManager.Add( Configuration.Logging.Path, Configuration.Logging.Level, true, append: true, rotateCount: Configuration.Logging.RotateCount, rotateSize: Configuration.Logging.RotateSize );
            } catch( IOException ) {
                // An IOException here is reported as a possible second running instance holding
                // the log file.
                LogManager.Write( LogLevel.Critical, "Could not add logging to file. Is another {0} running?", v.ProductName );
                return;
            } catch( Exception ex ) {
                LogManager.Write( LogLevel.Critical, "Could not add logging file: {0}", ex.ToString() );
                return;
            }

            LogManager.Write( LogLevel.Info, "{0} {1}", v.ProductName, BuildInfo.ToVersionString() );
            LogManager.Write( LogLevel.Info, "Logging level is {0}.", Configuration.Logging.Level );

            LogManager.Write( LogLevel.Debug, "BasePath: {0}", Configuration.BasePath );
            LogManager.Write( LogLevel.Debug, "DataPath: {0}", Configuration.DataPath );
            LogManager.Write( LogLevel.Debug, "UIPath: {0}", Configuration.UIPath );
            LogManager.Write( LogLevel.Debug, "ContentPath: {0}", Configuration.Contents.Path );
            LogManager.Write( LogLevel.Debug, "DatabasePath: {0}", Configuration.Database.Path );
            
            try {
                if( !Directory.Exists( Configuration.DataPath ) )
                    Directory.CreateDirectory( Configuration.DataPath );
            } catch( Exception ex ) {
                LogManager.Write( LogLevel.Critical, ex.ToString() );
                return;
            }

            try {
                if( !Directory.Exists( Configuration.Contents.Path ) )
                    Directory.CreateDirectory( Configuration.Contents.Path );
            } catch( Exception ex ) {
                LogManager.Write( LogLevel.Critical, ex.ToString() );
                return;
            }

            LogManager.Write( LogLevel.Info, "Initializing plugin system..." );
            try {
                // Plugins load before the listener is built, because RegisterHandlers discovers
                // request handler classes through PluginSystem.
                PluginSystem.Initialize();
            } catch( Exception ex ) {
                LogManager.Write( LogLevel.Critical, ex.ToString() );
                return;
            }

            LogManager.Write( LogLevel.Info, "Plugin system initialized." );
            LogManager.Write( LogLevel.Info, "Initializing database..." );
            try {
                // The database is initialized before the listener starts, since request sessions
                // are read from it.
                Database.Initialize();
            } catch( Exception ex ) {
                LogManager.Write( LogLevel.Critical, ex.ToString() );
                return;
            }

            LogManager.Write( LogLevel.Info, "Database initialized." );

            if( Configuration.Contents.Enabled ) {
                LogManager.Write( LogLevel.Info, "Starting replication thread ..." );
                // Replication starts only when contents are enabled.
                ContentReplicator.Start();
                LogManager.Write( LogLevel.Info, "Replication thread started." );
            }

            LogManager.Write( LogLevel.Info, "Creating HTTP server..." );

            _listener = new SatelliteListener();
            foreach( var l in Configuration.Listeners )
                _listener.AddPrefix( l.Port, l.Address, l.Secure, l.Certificate, l.Required, offloadingPort: l.OffloadingPort );

            _listener.SupportRedirect = Configuration.Redirect;

            // Handlers must be registered before Start so that the first requests already find
            // their routes.
            _listener.RegisterHandlers();

            try {
                _listener.Start( true );
            } catch( Exception ex ) {
                LogManager.Write( LogLevel.Critical, ex.ToString() );
                return;
            }

            LogManager.Write( LogLevel.Info, "HTTP Service running." );

            LogManager.Write( LogLevel.Info, "Satellite {0} is now running...", DateTime.Now );
            while( true ) {
                // Waits up to 3,600,000 ms, which is one hour. A true result means OnStop set the
                // handle, so the thread exits; a timeout truncates the journal and waits again.
                if( _wh.WaitOne( 3600000 ) )
                    break;

                Database.TruncateJournal();
            }
        }

        protected override void OnStart( string[] args ) {
            // Manual reset keeps the handle signaled once set, so the worker loop sees the stop
            // request however late it checks. The handle must exist before the thread starts,
            // because ThreadMain waits on it.
            _wh = new EventWaitHandle( false, EventResetMode.ManualReset );
            _th = new Thread( new ThreadStart( ThreadMain ) );

            try {
                // Asks for 10 extra seconds to start; any failure to get them is ignored so
                // startup goes on.
                RequestAdditionalTime( 10000 );
            } catch { }

            base.OnStart( args );
            _th.Start();
        }

        protected override void OnShutdown() {
            // A system shutdown runs the same stop sequence as a normal stop.
            OnStop();
            base.OnShutdown();
        }

        protected override void OnStop() {
            LogManager.Write( LogLevel.Info, "Serivce is stopping..." );
            // The listener stops first so no new requests arrive while the rest shuts down. The
            // handle is then set to end the hourly loop, and the replicator is stopped and
            // awaited. Finally Join blocks until ThreadMain returns, which it does at once if
            // startup had already failed. Join assumes OnStart has created the thread.
            if( _listener != null )
                _listener.Stop();

            if( _wh != null )
                _wh.Set();

            ContentReplicator.Stop();
            ContentReplicator.Wait();

            _th.Join();
            LogManager.Write( LogLevel.Info, "Stopped." );
            base.OnStop();
        }

        protected override void Dispose( bool disposing ) {
            if( disposing && (components != null) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent() {
            components = new Container();
            ServiceName = "";
        }
    }
}
