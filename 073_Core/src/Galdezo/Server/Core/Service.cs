using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Server.BLL;
using Galdezo.Server.Config;

namespace Galdezo.Server.Core
{
	public class Service : ServiceBase
	{
		private static Thread ThreadServiceStart;
		private static SiteListener WebServer;
		private LoadConfig _ConfigLoader;
		private IContainer components;

		/// <summary>
		/// Connect the server with configurations
		/// </summary>
		/// <param name="path">Path to load confingurations from</param>
		public delegate void LoadConfig(string path);

		/// <summary>
		/// Program entry: a console run (Esc stops) when started from a terminal, a service run otherwise
		/// </summary>
		private static void Main(string[] args)
		{
			new Service().Start(args, Environment.UserInteractive && !Console.IsInputRedirected);
		}

		/// <summary>
		/// Create service component with default config-loader
		/// </summary>
		public Service()
			: this(null)
		{
		}

		/// <summary>
		/// Create service component with defined config loader
		/// </summary>
		/// <param name="loadConfig"></param>
		public Service(LoadConfig loadConfig)
		{
			_ConfigLoader = loadConfig ?? Configuration.Load;
			InitializeComponent();
		}

		/// <summary>
		///  Entry point for service starting
		/// </summary>
		/// <param name="args"></param>
		/// <param name="interactive"></param>
		public void Start(string[] args, bool interactive = false)
		{
			if (interactive)
			{
				Logger.LogManager.Add(LogLevel.Trace, true, true);
				OnStart(args);
				// When running interactive, wait for the escape key to shutdown
				ConsoleKeyInfo kp;
				while (true)
				{
					kp = Console.ReadKey(true);
					if (kp.KeyChar == '\r')
						Console.WriteLine();
					if (kp.KeyChar == (char)27)
						break;
				}
				OnStop();
				// Don't continue to run this as normal service process
				return;
			}
			Run(this);
		}

		/// <summary>
		/// Update server information
		/// </summary>
		/// <param name="server"></param>
		private void UpdateServerRuntimeInformation(BLL.Server server)
		{
			var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
			// Get operating system information
			string address = null;
			string addressHostname = null;
			IPHostEntry hostEntry = null;
			try { hostEntry = Environment.OSVersion.Platform == PlatformID.Win32NT ? Dns.GetHostEntry(Dns.GetHostName()) : null; }
			catch (SocketException) { }
			if (hostEntry != null)
				addressHostname = hostEntry.HostName.Trim();
			else
			{
				var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
				var hostName = Dns.GetHostName();
				if (!string.IsNullOrWhiteSpace(domainName) && !hostName.Contains("."))
					addressHostname = $"{hostName}.{domainName}";
				else
					addressHostname = hostName;
			}

			// Enumerate networks to grab IP address
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				// Default address family matches operational status
				AddressFamily networkAddressFamily = AddressFamily.InterNetwork;
				// Only check network interface which is online
				if (ni.OperationalStatus == OperationalStatus.Up)
				{
					// Retrieve properties for this interface
					var props = ni.GetIPProperties();
					// If this interface connects to a gateway, prefer this interface and address family
					if (props.GatewayAddresses.Count > 0)
					{
						networkAddressFamily = props.GatewayAddresses[0].Address.AddressFamily;
						// Bypass loopback addresses
						if (props.GatewayAddresses[0].Address.ToString() == IPAddress.Loopback.ToString())
							continue;
					}
					// Check all unicast addresses for acceptable addresses
					foreach (var ipProps in props.UnicastAddresses)
					{
						// If the preferred IP matches, always use it
						if (Configuration.PreferredIP != null && string.Equals(ipProps.Address.ToString(), Configuration.PreferredIP, StringComparison.OrdinalIgnoreCase))
						{
							address = ipProps.Address.ToString();
							break;
						}
						// If address uses expected address family, use it
						if (ipProps.Address.AddressFamily == networkAddressFamily)
						{
							// If this adapter is routable prefer it, otherwise use it if we need to
							if (props.GatewayAddresses.Count > 0 || address == null)
								address = ipProps.Address.ToString();
						}
					}
					// Break if we have an address
					if (address != null)
						break;
				}
			}

			// If we don't have an address defined, use preferred IP
			server.IP = IPAddress.Parse(address ?? Configuration.PreferredIP);
			server.FQDN = addressHostname;
			server.Version = new Version(fileVersionInfo.ProductVersion);
			server.URL = !String.IsNullOrEmpty(Configuration.ContentURL) ? Configuration.ContentURL : $@"http://{(addressHostname.Contains(".") ? addressHostname : (server.IP.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{server.IP.ToString()}]" : server.IP.ToString()))}";
			server.Commit();
		}

		/// <summary>
		/// Initialize all components inside the thread
		/// </summary>
		private void ThreadStart()
		{
			// Setup default HTTP settings
			ServicePointManager.DefaultConnectionLimit = 16;
			try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
			catch (NotSupportedException)
			{
				try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
				catch (NotSupportedException) { }
			}

			// Get assembly information
			var assembly = Assembly.GetEntryAssembly();
			var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

			// Output copyright information
			LogManager.Write(LogLevel.Trace, "{0}", fileVersionInfo.FileDescription);
			LogManager.Write(LogLevel.Trace, $"Copyright (C) 2017-2019 Galdezo Software");

			// Load configurations
			try { _ConfigLoader($"{Path.GetFileNameWithoutExtension(assembly.Location)}.json"); }
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, "Unable to load configuration: {0}", e.ToString());
				return;
			}

			// Initialize settings
			LogManager.Write(LogLevel.Trace, "Configuration loaded");
			LogManager.Set(Configuration.Logging.Level);
			try
			{
				var pathLogging = Path.GetDirectoryName(Configuration.Logging.Path);
				LogManager.Write(LogLevel.Trace, @"Logging at ""{0}""", Configuration.Logging.Path);
				if (!Directory.Exists(pathLogging))
					Directory.CreateDirectory(pathLogging);
				LogManager.Add(Configuration.Logging.Path, Configuration.Logging.Level, true, true, Configuration.Logging.RotateCount, Configuration.Logging.RotateSize);
			}
			catch (IOException)
			{
				LogManager.Write(LogLevel.Critical, @"""{0}"" is already running", fileVersionInfo.FileDescription);
				return;
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, @"Unable to create log file: {0}", e.ToString());
				return;
			}

			LogManager.Write(LogLevel.Trace, @"Starting {0} on {1}", fileVersionInfo.ProductName, VersionInfo.FormatVersion());
			LogManager.Write(LogLevel.Trace, @"Logging Level: {0}", Configuration.Logging.Level);
			LogManager.Write(LogLevel.Info, @"ServerID: {0}", Configuration.ServerID);
			LogManager.Write(LogLevel.Info, @"SystemID:  {0}", Configuration.SystemID);
			LogManager.Write(LogLevel.Info, @"BasePath:  {0}", Configuration.BasePath);
			LogManager.Write(LogLevel.Info, @"DataPath:  {0}", Configuration.DataPath);
			LogManager.Write(LogLevel.Info, @"UIPath:    {0}", Configuration.UIPath);

			// Validate thread count
			int workers, iocp;
			int minWorkers, minIOCP;

			// Get current available threads
			ThreadPool.GetMaxThreads(out workers, out iocp);
			ThreadPool.GetMinThreads(out minWorkers, out minIOCP);

			// Boost existing ThreadPool minimums sixteenfold, limited by the maximums
			if (minWorkers < 16384)
				minWorkers = Math.Min(minWorkers * 16, workers);
			if (minIOCP < 16384)
				minIOCP = Math.Min(minIOCP * 16, iocp);

			if (!ThreadPool.SetMinThreads(minWorkers, minIOCP))
			{
				ThreadPool.GetMinThreads(out minWorkers, out minIOCP);
				LogManager.Write(LogLevel.Info, @"ThreadPool.MinThreads: {0}, IOCP: {2} (Max Supported {1} and {3})", minWorkers, workers, minIOCP, iocp);
				LogManager.Write(LogLevel.Warning, "Running in degraded mode, unable to optimize thread count with any level of IO concurrency");
			}
			else
				LogManager.Write(LogLevel.Info, @"ThreadPool.MinThreads: {0}, IOCP: {2} (Max Supported {1} and {3})", minWorkers, workers, minIOCP, iocp);

			// Create directories if needed
			try
			{
				if (!Directory.Exists(Configuration.DataPath))
					Directory.CreateDirectory(Configuration.DataPath);

			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, e.ToString());
				return;
			}
			try
			{
				if (!Directory.Exists(Configuration.ContentPath))
					Directory.CreateDirectory(Configuration.ContentPath);
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, e.ToString());
				return;
			}

			// Initialize plugins
			LogManager.Write(LogLevel.Trace, "Loading plugins");
			try { PluginSystem.Initialize(); }
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, e.ToString());
				return;
			}

			// Initialize Database
			LogManager.Write(LogLevel.Trace, "Initializing database");
			LogManager.Write(LogLevel.Trace, "Initializing core instance");
			try { Database.Initialize(); }
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, e.ToString());
				return;
			}

			// Update server runtime information
			BLL.Server server = null;
			try { server = Database.System.Servers.Get(Database.ServerID); }
			catch (AggregateException e) { LogManager.Write(LogLevel.Critical, e.InnerException.Message); return; }
			catch (Exception e) { LogManager.Write(LogLevel.Critical, e.ToString()); return; }
			if (server == null)
			{
				LogManager.Write(LogLevel.Critical, @"No server registration exists for configured server instance {0}", Configuration.ServerID);
				return;
			}
			Database.ReloadWebServer = new Database.ReloadWebServerDecl(Certificates.Synchronize);
			UpdateServerRuntimeInformation(server);
			LogManager.Write(LogLevel.Trace, "DONE");
			LogManager.Write(LogLevel.Trace, @"Server interface information updated ({0})", server.Name);
			LogManager.Write(LogLevel.Info, @"Updated Server field: FQDN = ""{0}""", server.FQDN);
			LogManager.Write(LogLevel.Info, @"Updated Server field: IP   = ""{0}""", server.IP);
			LogManager.Write(LogLevel.Info, @"Updated Server field: URL  = ""{0}""", server.URL);

			// Initialize storage
			try { Database.InitializeStorage(); }
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, e.ToString());
				return;
			}

			// Initialize events
			try { BLL.Events.Initialize(); }
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, e.ToString());
				return;
			}

			// Initialize insights
			try { Insights.Initialize(); }
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, e.ToString());
				return;
			}

			// Start task processor
			if (Configuration.Tasks.Enabled)
			{
				LogManager.Write(LogLevel.Trace, "Initializing Task Processor");
				BLL.Tasks.Start();
				LogManager.Write(LogLevel.Trace, "DONE");
			}
			else
				LogManager.Write(LogLevel.Warning, "Task processor is disabled");

			// Start content replicator
			if (Configuration.Contents.Replication)
			{
				LogManager.Write(LogLevel.Trace, "Initializing Content Replicator");
				ContentReplicator.Start();
				LogManager.Write(LogLevel.Trace, "DONE");
			}
			else
				LogManager.Write(LogLevel.Warning, "Content Replicator disabled");

			// Start HTTP engine
			Agents.Initialize();
			LogManager.Write(LogLevel.Trace, "Starting HTTP processor");
			WebServer = new SiteListener();
			foreach (var listener in Configuration.Listeners)
				WebServer.AddPrefix(listener.Port, listener.Address, listener.Secure, listener.Certificate, listener.Required);
			WebServer.SupportRedirect = Configuration.Redirect;
			WebServer.RegisterHandlers();
			try { WebServer.Start(true); }
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Critical, e.ToString());
				return;
			}
			LogManager.Write(LogLevel.Trace, "DONE");

			// Synchronize certificates and identity sources in the background
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				Certificates.Synchronize();
				// Synchronize identity sources of the primary zone
				var zone = BLL.Zones.Primary(CacheBehavior.Bypass, CacheAccess.Default);
				if (zone != null)
				{
					foreach (var idSource in zone.IdentitySources.List(CacheBehavior.Bypass, CacheAccess.Default))
						idSource.Synchronize();
				}
			}, TaskCreationOptions.LongRunning);

			LogManager.Write(LogLevel.Trace, "Service is started @ {0}", DateTime.Now);
		}

		/// <summary>
		/// Service is being started
		/// </summary>
		/// <param name="args"></param>
		protected override void OnStart(string[] args)
		{
			ThreadServiceStart = new Thread(ThreadStart);
			ThreadServiceStart.Start();
			base.OnStart(args);
		}

		/// <summary>
		/// Service is being shutdown
		/// </summary>
		protected override void OnShutdown()
		{
			OnStop();
			base.OnShutdown();
		}

		/// <summary>
		/// Service is being stopped
		/// </summary>
		protected override void OnStop()
		{
			LogManager.Write(LogLevel.Trace, "Stopping core service");
			if (WebServer != null)
				WebServer.Stop();
			// Stop background processors
			BLL.ContentReplicator.Stop();
			BLL.Tasks.Stop();
			BLL.Events.Stop();
			BLL.Insights.Stop();
			// Flush events and insights
			BLL.Events.Flush();
			BLL.Insights.Flush();
			// Wait for completion of content processor tasks
			BLL.ContentReplicator.Wait();
			BLL.Tasks.Wait();
			// Wait for the thread to signal completion
			ThreadServiceStart.Join();
			LogManager.Write(LogLevel.Trace, "Core service stopped");
			base.OnStop();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
			ServiceName = "CoreService";
		}
	}
}
