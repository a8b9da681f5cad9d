using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Galdezo.Agent.Config;
using Galdezo.Browser;
using Galdezo.Browser.Properties;
using Galdezo.Common;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Json.Rpc.Listeners;

/// <summary>
/// Program entry class
/// </summary>
static class Program
{
	/// <summary>
	/// The RPC pipe
	/// </summary>
	private static readonly string RpcPipe;

	/// <summary>
	/// Gets the RPC listener
	/// </summary>
	private static RpcListener rpcListener;

	/// <summary>
	/// Gets or sets the app icon
	/// </summary>
	internal static Icon AppIcon { get; private set; }

	/// <summary>
	/// Gets the main window
	/// </summary>
	internal static TrayIcon TrayIconForm { get; private set; }

	/// <summary>
	/// The main entry point
	/// </summary>
	[STAThread]
	static void Main(string[] arguments)
	{
		try
		{
			Application.ApplicationExit += OnApplicationExit;
		
			// Loop to look for the URL
			Uri url = null;
			for (int i = 0; i < arguments.Length; i++)
			{
				Uri.TryCreate(arguments[0], UriKind.Absolute, out url);
				break;
			}
		
			// Load command line arguments
			Dictionary<string, string> args = CmdLine.ParseArguments(1, true, arguments);
			
			// Check if url should be opened hidden and closed with x seconds
			bool hidden = args.ContainsKey(i.cw("", 60598));
			int closeAfter = 0;

			// Get the value
			if (args.TryGetValue(i.cw("", 63351), out string closeAfterValue))
			{
				closeAfter = int.Parse(closeAfterValue);
			}

			// Obtain the target name
			string target = args.TryGetValue(i.cw("", 61346), out string targetName) ? targetName : i.cw("", 59355);

			using (Mutex mutex = new Mutex(false, i.cw("", 61076)))
			{
				try
				{
					// Loop until we have mutex lock, or return if we could not get mutex
					if (!mutex.WaitOne(0, true))
					{
						// If URL was not given, signal the application that try to focus the window.
						if (url == null)
						{
							// Not even given url... It must have tried to open anyway
							return;
						}

						// The client
						var service = new RpcPipeClient(RpcPipe);

						// Connect
						service.Connect(-1);
						
						// Send request
						service.Request<bool>(i.cw("", 58115), new object[] {url, target, hidden, closeAfter});
						
						// Disconnect
						service.Disconnect();
						
						return;
					}
				}
				catch (AbandonedMutexException)
				{
					// Ignored
				}

				// At this point we have mutex lock - application is not running
				// Lets get that application up, running and proud!
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				// Load configuration
				Configuration.Load(ConfigurationType.LocalMachine);

				// Run application
				TrayIconForm = new TrayIcon
				{
					ShowInTaskbar = false,
					Opacity = 0
				};

				// Show
				TrayIconForm.Show();
				TrayIconForm.Visible = false;
				
				// Create new listener
				rpcListener = new RpcPipeListener(RpcPipe, new BrowserRpcService());

				// Startup
				rpcListener.Start();

				// Check if an URL was given
				if (url != null)
				{
					// Open URL with these parameters
					if (hidden)
					{
						// Hidden
						EmbeddedBrowsers.OpenEmbedded(url, target, closeAfter);
					}
					else
					{
						// Not hidden
						BrowserRegistry.OpenOnNewThread(url, target, closeAfter);
					}
				}

				// Start running the application
				Application.Run(TrayIconForm);
			}
		}
		catch (Exception exception)
		{
			MessageBox.Show(exception.ToString(), Configuration.Branding.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	/// <summary>
	/// Called when the application exits
	/// </summary>
	/// <param name="sender">The event sender</param>
	/// <param name="e">The event arguments</param>
	private static void OnApplicationExit(object sender, EventArgs e)
	{
		// Stop the listener
		rpcListener?.Stop();
		
		// Close all open browsers
		BrowserRegistry.CloseAll();
		
		// Close backgrounds
		EmbeddedBrowsers.CloseEmbeddedControls();
	}

	/// <summary>
	/// Initializes the static constructor
	/// </summary>
	static Program()
	{
		// Build RPC pipe name
		RpcPipe = i.cw("", 61894) + Process.GetCurrentProcess().SessionId;

		// Ensure we don't have an old listener
		rpcListener = null;

		// Default icon
		AppIcon = Resources.Icon;
	}
}
