/*
 * Shows a modal prompt in a web window and waits for it to close. Show creates the window on the
 * main form's thread when one exists, and the page's load event then sends the message, icon,
 * buttons and controls as JSON. Submit, cancel or the window closing all lead to DoClose, which
 * closes the window once. WaitForExit then returns the stored result and field values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.WebWindow;

namespace Galdezo.Agent.Shared;

public sealed class DialogPrompt
{
	private readonly DialogExternalJS externalJS;

	private readonly WebWindow.WebWindow webWindow;

	/// <summary>
	/// Stays null unless the page submits, so a cancel or a plain close returns null inputs.
	/// </summary>
	private Dictionary<string, object> inputs;

	/// <summary>
	/// Defaults to None, which is what a window closed without submit or cancel reports.
	/// </summary>
	private DialogResult result;

	public class Control
	{
		public string Id { init; get; } = "field";

		public string Title { init; get; }

		public string Type { get; }

		protected Control(string type)
		{
			Type = type;
		}
	}

	public sealed class ControlText : Control
	{
		public ControlText() : base("text")
		{
		}

		public string Default { init; get; }

		public string Placeholder { init; get; }

		public bool Required { init; get; } = true;
	}

	public enum ControlType
	{
		None,
		Static,
		Text
	}

	public sealed class Data
	{
		public PromptIcon icon;

		public PromptButtons buttons;

		public string message;

		public string title;

		public ulong? parent;

		public Control[] controls;
	}

	/// <summary>
	/// Shows the prompt and discards the field values.
	/// </summary>
	public static DialogResult Show(Data data)
	{
		return Show(data, out var inputs);
	}

	public static DialogResult Show(Data data, out Dictionary<string, object> inputs)
	{
		DialogPrompt prompt = null;
		// Building the window inside Invoke puts it on the main form's UI thread. Without a main
		// form it is built on the caller's thread.
		if (MainForm.Form != null)
			MainForm.Form.Invoke(new System.Action(() => { prompt = new DialogPrompt(data); }));
		else
			prompt = new DialogPrompt(data);
		// With a main form the caller polls rather than blocking, while the form's thread keeps
		// running the window. Without one it blocks on WaitForExit.
		return prompt.WaitForExit(out inputs, MainForm.Form == null);
	}

	private DialogPrompt(Data data)
	{
		webWindow = new WebWindow.WebWindow(data.title, options =>
		{
			options.Parent = data.parent;
		}, autoClose: true, autoReload: false);
		externalJS = new DialogExternalJS(webWindow);
		externalJS.OnSubmit += (sender, args) => { CloseDialog(args.Result, args.Inputs); };
		externalJS.OnCancel += (sender, args) => { CloseDialog(); };
		externalJS.OnResize += (sender, args) => { ResizeForm(args.Size); };
		// The prompt content can only be sent after the page has loaded, so it goes out from the
		// load handler.
		webWindow.OnLoad += (sender, args) => { SendMessage(data); };
		// Closing the window by other means also routes through DoClose, whose IsClosed check
		// stops a second close.
		webWindow.OnClosed += (sender, args) => { DoClose(); };
		webWindow.SetDefaultIcon();
		webWindow.Size = new Size(500, 175);
		webWindow.Activate();
		webWindow.NavigateToUrl(new Uri("http://localhost/dialog_prompt.html"));
	}

	private void SendMessage(Data data)
	{
		webWindow.Activate(ActivationMode.Dialog);
		webWindow.SetLocationCenter();

		var icon = data.icon;
		var buttons = data.buttons;

		// A default icon follows the buttons: OK alone gets Info, while OKCancel or YesNo get
		// Question.
		if (data.icon == PromptIcon.Default)
		{
			if (data.buttons == PromptButtons.OK)
				icon = PromptIcon.Info;
			else
				icon = PromptIcon.Question;
		}

		// Turns every public field of Data into a dictionary with camel-back keys, so that the
		// computed fields below can replace some entries.
		var dict = (Dictionary<string, object>)JsonSerializer.ToObject(data, new JsonObjectContract
		{
			MemberSerialization = MemberSerialization.OptOut,
			NameConversion = JsonNameConverter.StrictCamelBack
		});

		// Buttons and icon are overwritten as lower-case names (OKCancel becomes "okcancel"), and
		// a null title becomes an empty string.
		dict["buttons"] = buttons.ToString().ToLowerInvariant();
		dict["icon"] = icon.ToString().ToLowerInvariant();
		dict["title"] = data.title ?? "";

		var i = JsonSerializer.ToString(new Dictionary<string, object>
		{
			["category"] = "PromptDialog",
			["hideOverlay"] = true,
			["data"] = dict
		});

		webWindow.SendMessage(i, true);
	}

	private DialogResult WaitForExit(out Dictionary<string, object> inputs, bool block = true)
	{
		// Wait for the window to close
		if (block)
		{
			webWindow.WaitForExit();
		}
		else
		{
			// Polls every 100 ms so the calling thread never blocks inside the window's own wait
			// while the main form's thread runs it.
			while (!webWindow.IsClosed)
				System.Threading.Thread.Sleep(100);
		}

		inputs = this.inputs;
		return result;
	}

	private void ResizeForm(Size size)
	{
		// Resizing is marshalled to the main form's thread when one exists, matching the thread
		// the window was created on.
		if (MainForm.Form != null)
		{
			MainForm.Form.Invoke(new System.Action(() => { webWindow.InnerSize = size; }));
		}
		else
		{
			webWindow.InnerSize = size;
		}
	}

	private void CloseDialog()
	{
		result = DialogResult.Cancel;
		DoClose();
	}

	private void CloseDialog(string result, Dictionary<string, object> inputs)
	{
		this.result = GetDialogResult(result);
		this.inputs = inputs;
		DoClose();
	}

	/// <summary>
	/// Waits for the window to finish closing, so WaitForExit sees IsClosed and reads result and
	/// inputs after they were stored.
	/// </summary>
	private void DoClose()
	{
		// When dialog is disposed finish the waiting code
		if (!webWindow.IsClosed)
		{
			webWindow.Close(wait: true);
			LogManager.Write(LogLevel.Debug, "Closed");
		}
	}

	/// <summary>
	/// Maps the lower-cased button text from the page; "okay" maps to OK, and any other text,
	/// including the empty string, gives None.
	/// </summary>
	private static DialogResult GetDialogResult(string s)
	{
		switch (s)
		{
			case "yes": return DialogResult.Yes;
			case "no": return DialogResult.No;
			case "cancel": return DialogResult.Cancel;
			case "okay": return DialogResult.OK;
		}

		return DialogResult.None;
	}

	public enum PromptIcon
	{
		Default,
		Info,
		Question,
		Warning,
		Error
	}

	public enum PromptButtons
	{
		OK,
		OKCancel,
		YesNo
	}

	public enum DialogResult
	{
		None,
		Cancel,
		OK,
		Yes,
		No
	}
}
