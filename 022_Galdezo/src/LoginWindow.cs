/*
 * Owns the single login web window, which opens only when zone web login is required and is reused
 * while it stays open. RequestLoginWindow runs on the main window's thread, creates or
 * re-activates the window and navigates it to a URI built from the zone and the build version. A
 * shared timer starts when the page loads and, after the configured timeout, brings the window to
 * the front again.
 */
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using System.Runtime.InteropServices;
using Galdezo.WebWindow;
using Galdezo.UserHost;
using System;
using System.Drawing;
using System.Text;
using Action = System.Action;

internal static class LoginWindow
{
	private static WebWindow window;

	private static LoginExternalJS externalJS;

	private static readonly System.Timers.Timer timer = new System.Timers.Timer();

	/// <summary>
	/// True only when zone login is enabled, an agent zone is configured, and the agent runs in
	/// Normal or Background mode.
	/// </summary>
	public static bool IsWebLoginRequired
	{
		get
		{
			if (Configuration.Zone.Login.Enabled)
			{
				return Configuration.Agent.Zone != null && (AgentProgram.CurrentMode == OperatingMode.Normal || AgentProgram.CurrentMode == OperatingMode.Background);
			}
			return false;
		}
	}

	private static void CreateWindow()
	{
		window = new WebWindow(ResourceStrings.lw("", 58955), null, autoClose: true, autoReload: true);
		// With login: true, LoggedOn closes this window after each login, whatever the workspace
		// flag says.
		externalJS = new LoginExternalJS(window, login: true);
		window.SetDefaultIcon();
		window.Size = new Size(498, 525);
		window.Activate(ActivationMode.Normal);
		window.OnOpenURLRequested += delegate(object? sender, string url)
		{
			Browsers.OpenURL((EnvironmentContext)null, url, BrowserType.Default, BrowserDisplayType.Normal);
		};
		window.OnClosed += delegate
		{
			timer.Stop();
		};
		window.OnLoad += delegate
		{
			// Timeout is in seconds, so 30 gives 30000 ms; System.Timers.Timer rejects an interval
			// of zero or less.
			timer.Interval = 1000 * Configuration.Agent.Login.Timeout;
			timer.Start();
		};
		timer.Elapsed += OnTimerElapsed;
	}

	/// <summary>
	/// Runs on a pool thread, so activation is marshaled through window.Invoke; stopping the timer
	/// first keeps it from repeating.
	/// </summary>
	private static void OnTimerElapsed(object? sender, EventArgs e)
	{
		LogManager.Write(LogLevel.Info, ResourceStrings.lw("", 63167));
		timer.Stop();
		window.Invoke(delegate
		{
			window.Activate(ActivationMode.Normal);
		});
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			WebWindow.SetAppUsageMode(UsageMode.Normal);
		}
	}

	internal static void RequestLoginWindow()
	{
		if (IsWebLoginRequired)
		{
			AgentProgram.MainWindow.Invoke(delegate
			{
				if (!LauncherWindow.IsOpen)
				{
					// CloseLoginWindow leaves the field set, so IsClosed decides when a new window
					// is built.
					if (window == null || window.IsClosed)
					{
						CreateWindow();
					}
					else
					{
						window.Activate(ActivationMode.Normal);
						if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
						{
							WebWindow.SetAppUsageMode(UsageMode.Normal);
						}
					}
					window.NavigateToUrl(BuildLoginUri(AgentClient.IsEnabled));
					window.SetLocationCenter();
				}
			});
		}
	}

	private static Uri? BuildLoginUri(bool absolute)
	{
		if (Configuration.Agent.Zone == null)
		{
			return null;
		}
		// The absolute form uses only the zone's scheme plus fixed text chosen by that scheme,
		// while the relative form resolves against the full zone URI. Both append the four build
		// version parts, the escaped identity source when one is set, and a fixed SSO marker when
		// SSO is enabled.
		if (absolute)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(Configuration.Agent.Zone.Scheme);
			stringBuilder.Append(ResourceStrings.lw("", 60308));
			stringBuilder.Append(Configuration.Agent.Zone.Scheme.Equals(ResourceStrings.lw("", 59349)) ? ResourceStrings.lw("", 59004) : ResourceStrings.lw("", 58798));
			stringBuilder.Append(ResourceStrings.lw("", 59560));
			stringBuilder.Append(BuildInfo.MajorVersion);
			stringBuilder.Append(ResourceStrings.lw("", 57437));
			stringBuilder.Append(BuildInfo.MinorVersion);
			stringBuilder.Append(ResourceStrings.lw("", 57437));
			stringBuilder.Append(BuildInfo.BuildNumber);
			stringBuilder.Append(ResourceStrings.lw("", 57437));
			stringBuilder.Append(BuildInfo.Revision);
			stringBuilder.Append((!string.IsNullOrWhiteSpace(Configuration.Zone.Login.IdentitySource)) ? (ResourceStrings.lw("", 63321) + Uri.EscapeDataString(Configuration.Zone.Login.IdentitySource)) : "");
			stringBuilder.Append(Configuration.Zone.Login.SSO ? ResourceStrings.lw("", 62846) : "");
			return new Uri(stringBuilder.ToString());
		}
		Uri zone = Configuration.Agent.Zone;
		string separator = ResourceStrings.lw("", 57437);
		string identitySource = (!string.IsNullOrWhiteSpace(Configuration.Zone.Login.IdentitySource)) ? (ResourceStrings.lw("", 63321) + Uri.EscapeDataString(Configuration.Zone.Login.IdentitySource)) : "";
		string sso = Configuration.Zone.Login.SSO ? ResourceStrings.lw("", 62846) : "";
		string relative = $"{ResourceStrings.lw("", 60729)}{BuildInfo.MajorVersion}{separator}{BuildInfo.MinorVersion}{separator}{BuildInfo.BuildNumber}{separator}{BuildInfo.Revision}{identitySource}{sso}";
		return new Uri(zone, relative);
	}

	internal static void CloseLoginWindow()
	{
		// Stopping the timer first keeps it from re-activating a window that is closing.
		timer.Stop();
		if (window != null)
		{
			window.Invoke(delegate
			{
				window.Close(wait: true);
			});
		}
	}
}
