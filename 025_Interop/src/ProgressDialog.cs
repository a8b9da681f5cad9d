using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shell;
using Galdezo.WebWindow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// Follows a task the agent runs until it ends, showing its progress in a window once it takes longer than the delay.
/// </summary>
internal sealed class ProgressDialog
{
	private readonly WebWindow _window;

	private ProgressDialog(TaskProgress progress, bool embedded)
	{
		_window = new WebWindow(progress.Title ?? progress.Name ?? "Galdezo", embedded: embedded);
		_window.SetDefaultIcon();
		_window.Activate(ActivationMode.Normal);
		_window.NavigateToUrl(new Uri(Path.Combine(Configuration.ResourcesPath, "ShellAPI.html")));
		_window.SetLocationCenter();
	}

	private void Update(TaskProgress progress)
	{
		_window.SendMessage(Galdezo.Json.JsonSerializer.ToString(new Dictionary<string, object> { { "command", "progress" }, { "data", progress } }), true);
	}

	internal static TaskProgress AwaitProgress(TaskProgress progress, bool embedded, int delay)
	{
		ProgressDialog? dialog = null;
		DateTime show = DateTime.UtcNow.AddMilliseconds(delay);
		try
		{
			while (progress.State != TaskProgressState.Failed && progress.State != TaskProgressState.Suspended && progress.State != TaskProgressState.Success)
			{
				if (dialog == null && DateTime.UtcNow >= show && MainForm.Form != null)
				{
					MainForm.Form.Invoke(new System.Action(() => dialog = new ProgressDialog(progress, embedded)));
				}
				dialog?.Update(progress);
				if (dialog?._window.IsClosed == true)
				{
					break;
				}
				Thread.Sleep(250);
				progress = Shell.GetTaskProgress(progress.ID) ?? progress;
			}
		}
		finally
		{
			dialog?._window.Close(true);
		}
		return progress;
	}
}
