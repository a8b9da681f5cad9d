/*
 * Turns commands posted from the dialog page into typed .NET events. Submit carries the chosen
 * button text and the field values, resize carries a pixel size, and cancel and init carry no
 * data. Commands it does not recognise are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Galdezo.WebWindow;

namespace Galdezo.Agent.Shared;

public sealed class DialogExternalJS : BaseExternalJS
{
	public DialogExternalJS(WebWindow.WebWindow webWindow = null) : base(webWindow)
	{
	}

	public event EventHandler<SubmitEventArgs> OnSubmit;
	public event EventHandler OnCancel;
	public event EventHandler OnInit;
	public event EventHandler<ResizeEventArgs> OnResize;

	/// <summary>
	/// The command names are matched exactly and case-sensitively.
	/// </summary>
	protected override void ProcessCommand(string command, Dictionary<string, object> input)
	{
		switch (command)
		{
			case "submit":
				// The result is lower-cased, so "Yes" becomes "yes", and it becomes the empty
				// string when absent.
				var result = input.TryGetValue("result", out var jsonResult) ? jsonResult.ToString().ToLowerInvariant() : string.Empty;
				// A missing "inputs" entry, or one that is not a string-keyed dictionary, becomes
				// an empty dictionary, so handlers never get null inputs.
				var inputs = input.TryGetValue("inputs", out var jsonInputs) && jsonInputs is Dictionary<string, object> dict ? dict : new Dictionary<string, object>();
				OnSubmit?.Invoke(this, new SubmitEventArgs(result, inputs));
				break;
			case "cancel":
				OnCancel?.Invoke(this, null);
				break;
			case "init":
				OnInit?.Invoke(this, null);
				break;
			case "resize":
				var width = 0;
				var height = 0;
				// Both values must be present and parse as integers. For example, width "640" and
				// height "480" give Size(640, 480), while a missing or non-numeric height raises
				// no event at all.
				if (input.TryGetValue("width", out var jsonWidth) && int.TryParse(jsonWidth.ToString(), out width) && input.TryGetValue("height", out var jsonHeight) && int.TryParse(jsonHeight.ToString(), out height))
					OnResize?.Invoke(this, new ResizeEventArgs(new Size(width, height)));
				break;
		}
	}

	public sealed class SubmitEventArgs : EventArgs
	{
		private readonly Dictionary<string, object> inputs;
		private readonly string result;

		public SubmitEventArgs(string result, Dictionary<string, object> inputs)
		{
			this.result = result;
			this.inputs = inputs;
		}

		public string Result => result;
		public Dictionary<string, object> Inputs => inputs;
	}

	public sealed class ResizeEventArgs : EventArgs
	{
		private readonly Size size;

		public ResizeEventArgs(Size size)
		{
			this.size = size;
		}

		public Size Size => size;
	}
}
