/*
 * Supplies a version string and a dialog that shows deployment info in an HTML page and returns
 * the menu item the user picked. ShowAndWaitForResult builds and shows the window on the main
 * form's thread, then blocks the calling thread on a reset event until the window closes. When the
 * page loads, the window pushes deployment info to it through ScriptBridge. ScriptBridge turns
 * commands from the page into closing, refreshing or resizing the window. An "ok" command carrying
 * a parseable GUID sets the result before closing; otherwise the result stays null.
 */
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shell;
using Galdezo.WebWindow;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Action = System.Action;

internal static class VersionInfo
{
	internal static int MajorVersion = 4;
	internal static int MinorVersion = 2;
	internal static int BuildNumber = 3735;
	internal static int Revision = 5913;

	internal static string RawLabel = "";
	internal static string Label;

	/// <summary>
	/// Label falls back to the default string when RawLabel is blank or still holds one of the
	/// literal placeholder tokens below; any other value is used as is.
	/// </summary>
	static VersionInfo()
	{
		Label = "4.2.3735.5913";


		// Override version number and name
		if (String.IsNullOrWhiteSpace(RawLabel) ||
			RawLabel.Equals("${shell_version_number_postfix}", StringComparison.OrdinalIgnoreCase) ||
			RawLabel.Equals("${build_number}", StringComparison.OrdinalIgnoreCase) ||
			RawLabel.StartsWith("${shell_version_full_name}", StringComparison.OrdinalIgnoreCase))
		{
			Label = "4.2.3735.5913";

		}
		else
		{
			Label = RawLabel;
		}
	}

	/// <summary>
	/// The suffix is added only when Label differs from the default, e.g. a Label of "beta" gives
	/// "4.2.3735.5913 Build beta".
	/// </summary>
	internal static string ToVersionString() => $"{MajorVersion}.{MinorVersion}.{BuildNumber}.{Revision}" + (Label != "4.2.3735.5913" ? $" Build {Label}" : "");
}
internal sealed class DeploymentWindow
{
	private readonly WebWindow  _window;
	private readonly ScriptBridge Javascript;
	private			 ShellDeploymentInfo _shellDeploymentInfo;
	/// <summary>
	/// Starts unsignaled; Window_OnClosed sets it, which releases Wait.
	/// </summary>
	private readonly ManualResetEvent _manualResetEvent = new ManualResetEvent(false);
	/// <summary>
	/// Stays null unless an "ok" command supplies a valid GUID.
	/// </summary>
	private Guid? response;
	public DeploymentWindow(ShellDeploymentInfo  shellDeploymentInfo, bool embedded)
	{
		_window = new WebWindow("Galdezo Application Broker", embedded: embedded);
		_window.Size = new Size(649, 500);
		_window.OnLoad += Window_OnLoad;
		_window.OnClosed += Window_OnClosed;
		_shellDeploymentInfo = shellDeploymentInfo;
		Javascript = new ScriptBridge(this);
		_window.SetDefaultIcon();
		_manualResetEvent.Reset();
	}

	private void Window_OnLoad(object sender, EventArgs e)
	{
		RefreshDeploymentInfo();
	}

	private void Window_OnClosed(object sender, EventArgs e)
	{
		_manualResetEvent.Set();
	}
	internal static Guid? ShowAndWaitForResult(ShellDeploymentInfo  shellDeploymentInfo, bool embedded = true)
	{
		DeploymentWindow? dialog = null;
		// Invoke returns only after the lambda has run, so dialog is already assigned when Wait is
		// reached.
		MainForm.Form.Invoke(new Action(() =>
		{
			dialog = new DeploymentWindow(shellDeploymentInfo, embedded); 
			dialog.Show();
		}));
		dialog?.Wait();
		return dialog?.response;
	}
	private void Wait()
	{
		_manualResetEvent.WaitOne();
	}
	private void Show()
	{
		_window.Activate(ActivationMode.Normal);
		_window.NavigateToUrl(new Uri(System.IO.Path.Combine(Galdezo.Agent.Config.Configuration.ResourcesPath, "ShellAPI.html")));
		_window.SetLocationCenter();

	}
	internal void CloseWindow()
	{
		_window.Close(true);
	}
	internal void ResizeWindow(Size size)
	{
		// Marshals the resize onto the main form's thread when that form exists; otherwise sets
		// the size directly.
		if(MainForm.Form != null)
			MainForm.Form.Invoke(new Action(() => _window.InnerSize = size));
		else
			_window.InnerSize = size;
	}
	private void RefreshDeploymentInfo(bool refresh = false)
	{
		// Only the page's "refresh" command passes true, making Shell reload before the info is
		// read.
		if(refresh)
		{
			Shell.Refresh(true);
		}
		_shellDeploymentInfo = Shell.GetDeploymentInfo();
		// The page receives the command "shelldeploymentinfo" with the current info under "data".
		Javascript.SendMessage(new Dictionary<string, object>() { { "command", "shelldeploymentinfo" }, { "cancancel", true }, { "data", _shellDeploymentInfo } });
	}
	internal sealed class ScriptBridge : BaseExternalJS
	{
		private readonly DeploymentWindow Instance;
		internal ScriptBridge(DeploymentWindow instance) : base(instance._window)
		{
			Instance = instance;
		}
		protected override void ProcessCommand(string command, Dictionary<string, object> data)
		{
			switch (command)
			{
				case "cancel":
					Instance.CloseWindow();
					break;
				case "ok":
					if (data.TryGetValue("menuitem", out object? value)) 
					{ 
						if(Guid.TryParse(value?.ToString(), out Guid id)) 
						{
							Instance.response = id;
						}
					}
					Instance.CloseWindow();
					break;
				case "refresh":
					Instance.RefreshDeploymentInfo(refresh: true);
					break;
				case "gotosize":
					int width = 0;
					int height = 0;
					// Both dimensions must be present and parse as integers; if either fails the
					// window keeps its size, e.g. a width of "640" with no height does nothing.
					bool gotWidth = data.TryGetValue("width", out value) && int.TryParse(value.ToString(), out width);
					bool gotHeight = data.TryGetValue("height", out value) && int.TryParse(value.ToString(), out height);
					if (gotWidth && gotHeight)
						Instance.ResizeWindow(new Size(new Point( width, height)));	
					break;
			}

		}
	}
}
