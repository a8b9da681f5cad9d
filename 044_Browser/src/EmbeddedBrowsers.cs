using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Galdezo.Agent.Config;
using Galdezo.Browser;

/// <summary>
/// Class which manager the instances of embedded browsers
/// </summary>
internal static class EmbeddedBrowsers
{
	/// <summary>
	/// Gets the form which hosts the embedded browsers.
	/// </summary>
	private static Form Form => Program.TrayIconForm;
	
	/// <summary>
	/// The timer which manager auto-close functionality.
	/// </summary>
	private static readonly Timer Timer;
	
	private static volatile int Index = 0;

	/// <summary>
	/// The lock object
	/// </summary>
	private static readonly object locker;

	/// <summary>
	/// Static initializer.
	/// </summary>
	static EmbeddedBrowsers()
	{
		Timer = new Timer();
		locker = new object();
		Timer.Interval = 5000;
		Timer.Tick += OnTimerTick;
	}

	/// <summary>
	/// Closes all the open browser windows.
	/// </summary>
	internal static void CloseEmbeddedControls()
	{
		lock (locker)
		{
			Form parent = Form;
			
			// Ensure that we are on main thread
			if (parent == null)
			{
				return;
			}

			var list = new List<object>(parent.Controls.Count);
			
			// Make a copy of the controls to close
			foreach (var child in parent.Controls)
			{
				list.Add(child);
			}
			
			// Loop through and dispose all children
			foreach (var child in list)
			{
				if (child is EmbeddedBrowser browser)
				{
					// Remove the control
					parent.Controls.Remove(browser);
					browser.Dispose();
				}
			}
		}
	}

	/// <summary>
	/// Called when the timer tick-handler is invoked
	/// </summary>
	/// <param name="sender">The event sender</param>
	/// <param name="e">The event arguments</param>
	private static void OnTimerTick(object sender, EventArgs e)
	{
		try
		{
			lock (locker)
			{
				Form parent = Form;
			
				// Ensure that we are on main thread
				if (parent == null)
				{
					return;
				}

				var list = new List<object>(parent.Controls.Count);
			
				// Make a copy of the controls to close
				foreach (var child in parent.Controls)
				{
					list.Add(child);
				}

				bool hasBrowsers = false;
				DateTime now = DateTime.UtcNow;
			
				// Loop through and dispose all children
				foreach (var child in list)
				{
					if (child is EmbeddedBrowser browser)
					{
						if (browser.ExpiresAt == null)
						{
							continue;
						}
						
						if (browser.ExpiresAt.Value < now)
						{
							// Remove the control
							parent.Controls.Remove(browser);
							browser.Dispose();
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
		catch (Exception ex)
		{
			MessageBox.Show(ex.ToString(), Configuration.Branding.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	/// <summary>
	/// A hidden web control
	/// </summary>
	private class EmbeddedBrowser : WebControl
	{
		/// <summary>
		/// The key
		/// </summary>
		private string key;
		
		/// <summary>
		/// Gets or sets the target name
		/// </summary>
		public string Key
		{
			get => this.key;
			set => this.key = value;
		}
		
		/// <summary>
		/// The expiry date
		/// </summary>
		private DateTime? expiresAt;
		
		/// <summary>
		/// Gets or sets the date
		/// </summary>
		public DateTime? ExpiresAt
		{
			get => this.expiresAt;
			set => this.expiresAt = value;
		}
	}

	/// <summary>
	/// Creates a new hidden browser
	/// </summary>
	/// <param name="parent">The parent controller</param>
	private static EmbeddedBrowser CreateHidden(Form parent)
	{
		var hidden = new EmbeddedBrowser
		{
			AllowNavigation = true,
			AllowWebBrowserDrop = false,
			Dock = DockStyle.None,
			IsWebBrowserContextMenuEnabled = false,
			Location = new Point(0, parent.Height + 10),
			Name = i.cw("", 59294) + ++Index,
			ScriptErrorsSuppressed = true,
			TabStop = false,
			Parent = parent,
			Visible = false
		};

		return hidden;
	}

	/// <summary>
	/// Opens an URL in the background
	/// </summary>
	/// <param name="url">The URL to open</param>
	/// <param name="target">The target name of the browser instance</param>
	/// <param name="closeAfter">Time in seconds before the browser closes itself</param>
	internal static void OpenEmbedded(Uri url, string target, int closeAfter)
	{
		try
		{
			// Obtain exclusive lock
			lock (locker)
			{
				// Grab the main form
				Form parent = Form;
				
				// Ensure that we are on main thread
				if (parent == null)
				{
					return;
				}

				// Lets make sure that we invoke the UI thread and show the browser on that thread
				parent.Invoke((MethodInvoker)(() =>
				{
					EmbeddedBrowser hidden = null;
					bool notAdded = true;

					// Look for existing browser
					if (target != null)
					{
						foreach (var child in parent.Controls)
						{
							if (child is EmbeddedBrowser browser && (browser.Key?.Equals(target, StringComparison.OrdinalIgnoreCase) ?? false))
							{
								hidden = browser;
								notAdded = false;
								break;
							}
						}
					}

					// Create new one
					if (hidden == null)
					{
						hidden = CreateHidden(parent);
						hidden.Key = target;
					}

					if (closeAfter != 0)
					{
						hidden.ExpiresAt = DateTime.UtcNow.AddSeconds(closeAfter);
					}
					
					if (notAdded)
					{
						parent.Controls.Add(hidden);
					}
					
					// Navigate the URL
					hidden.Navigate(url, false);

					if (closeAfter != 0 && !Timer.Enabled)
					{
						Timer.Start();
					}
				}));
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.ToString(), Configuration.Branding.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
