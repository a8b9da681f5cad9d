using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Galdezo.Browser;
using static System.StringComparer;

/// <summary>
/// Class which manager the instances of browsers
/// </summary>
internal static class BrowserRegistry
{
	/// <summary>
	/// The dictionary which keeps track of "target" browsers.
	/// </summary>
	private static readonly Dictionary<string, Browser> Browsers;

	/// <summary>
	/// The list which keeps track of browsers without a target name.
	/// </summary>
	private static readonly List<Browser> AutoCloseBrowsers;
	
	/// <summary>
	/// The timer which manager auto-close functionality.
	/// </summary>
	private static readonly System.Windows.Forms.Timer Timer;

	/// <summary>
	/// The lock object
	/// </summary>
	private static readonly object locker;

	/// <summary>
	/// Static initializer.
	/// </summary>
	static BrowserRegistry()
	{
		Browsers = new Dictionary<string, Browser>(OrdinalIgnoreCase);
		AutoCloseBrowsers = new List<Browser>();
		Timer = new System.Windows.Forms.Timer();
		locker = new object();
		Timer.Interval = 5000;
		Timer.Tick += OnTimerTick;
	}

	/// <summary>
	/// Called when the timer tick-handler is invoked
	/// </summary>
	/// <param name="sender">The event sender</param>
	/// <param name="e">The event arguments</param>
	private static void OnTimerTick(object sender, EventArgs e)
	{
		lock (locker)
		{
			bool hasBrowsers = false;
			DateTime now = DateTime.UtcNow;

			foreach (Browser browser in AutoCloseBrowsers.ToArray())
			{
				if (browser.CloseAfter != null)
				{
					if (browser.CloseAfter.Value < now)
					{
						// Close the window
						browser.Close();
						
						AutoCloseBrowsers.Remove(browser);
					}
					else
					{
						hasBrowsers = true;
					}
				}
			}
			
			foreach (string tag in Browsers.Keys.ToArray())
			{
				if (Browsers[tag].CloseAfter != null)
				{
					if (Browsers[tag].CloseAfter.Value < now)
					{
						// Close the window
						Browsers[tag].Close();
						
						Browsers.Remove(tag);
					}
					else
					{
						hasBrowsers = true;
					}
				}
			}

			if (!hasBrowsers)
			{
				Timer.Stop();
			}
		}
	}

	/// <summary>
	/// Closes all the open browser windows.
	/// </summary>
	internal static void CloseAll()
	{
		lock (locker)
		{
			foreach (Browser browser in AutoCloseBrowsers)
			{
				browser.Close();
			}
			
			foreach (KeyValuePair<string, Browser> browser in Browsers)
			{
				// Close the window
				browser.Value.Close();
			}
			
			AutoCloseBrowsers.Clear();
			Browsers.Clear();
		}
	}

	/// <summary>
	/// Removes a browser window
	/// </summary>
	/// <param name="browser">The browser window to remove</param>
	internal static void Unregister(Browser browser)
	{
		lock (locker)
		{
			if (browser.Target == null)
			{
				AutoCloseBrowsers.Remove(browser);
				return;
			}

			Browsers.Remove(browser.Target);
		}
	}

	/// <summary>
	/// Opens a browser window
	/// </summary>
	/// <param name="p">The parameters</param>
	private static void OpenUrl(object p)
	{
		if (!(p is object[] arguments))
		{
			return;
		}

		if (arguments == null || arguments.Length < 3)
		{
			return;
		}

		Uri url = arguments[0] as Uri;
		string target = arguments[1] as string;
		int closeAfter = (int) arguments[2];
		
		bool useTarget = !string.IsNullOrWhiteSpace(target) && !string.Equals(target, i.cw("", 57782), StringComparison.OrdinalIgnoreCase);
		bool notInList = false;
		Browser browser;

		lock (locker)
		{
			// Look for an existing browser if a target name is given
			if (!useTarget || !Browsers.TryGetValue(target, out browser))
			{
				browser = null;
				
				// Keep track of the fact that the class is not in the browser list
				notInList = true;
			}

			// No browser found with the specified target name. Lets create new.
			if (browser == null)
			{
				browser = new Browser(url, useTarget ? target : null, closeAfter);
			}
			
			// Lets make sure that we invoke the UI thread and show the browser on that thread
			Program.TrayIconForm.Invoke(new MethodInvoker(() =>
			{
				// A new browser is shown, an existing one navigates to the URL
				if (notInList)
				{
					browser.TopMost = true;
					browser.Show(Program.TrayIconForm);
					browser.TopMost = false;
				}
				else
				{
					browser.NavigateTrusted(url);
					browser.BringToFront();
				}

				// Ensure that the timer is running
				if (!Timer.Enabled)
				{
					Timer.Start();
				}
			}));

			if (notInList && browser != null)
			{
				if (useTarget)
				{
					Browsers[target] = browser;
				}
				else
				{
					AutoCloseBrowsers.Add(browser);
				}
			}
		}
	}

	/// <summary>
	/// Creates a new thread to open a browser window on
	/// </summary>
	/// <param name="url">The URI to open</param>
	/// <param name="target">
	/// The target name. Use this to make sure that only one window is open at any given time.
	/// </param>
	/// <param name="closeAfter">The time before the window closes itself.</param>
	internal static void OpenOnNewThread(Uri url, string target, int closeAfter)
	{
		Thread thread = new Thread(OpenUrl);
		thread.SetApartmentState(ApartmentState.STA); // Set the unit of execution to STA
		
		thread.Start(new object[] {
			url, target, closeAfter
		});
	}
}
