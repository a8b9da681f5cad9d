/*
 * A base for two-way messaging with a web window. The constructor subscribes to the window's
 * incoming messages. Each message is parsed as a JSON dictionary, and only messages that have both
 * required keys, with a string in the second one, reach ProcessCommand. SendMessage serializes on
 * the window's invoke path, using the same contract.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.Logger;

namespace Galdezo.WebWindow
{
	public abstract class BaseExternalJS
	{
		public BaseExternalJS(WebWindow webWindow)
		{
			this.webWindow = webWindow;
			webWindow.OnWebMessageReceived += OnWebMessageReceived;
		}

		public void SendMessage(Dictionary<string, object> obj)
		{
			// The serialization and the send both happen inside the delegate that Invoke is given.
			webWindow.Invoke(SendToWeb);

			void SendToWeb()
			{
				webWindow.SendMessage(JsonSerializer.ToString(obj, contract), true);
			}
		}

		public void OnWebMessageReceived(object sender, string e)
		{
			string? id;
			try
			{
				var parameters = JsonSerializer.FromString<Dictionary<string, object>>(e, contract);

				// The first key only has to be present, and its value is not used.
				if (parameters is null || !parameters.TryGetValue(TextResolver.ResolveText("", 59806), out _) || !parameters.TryGetValue(TextResolver.ResolveText("", 63037), out var value))
				{
					return;
				}

				id = value as string;
				if ((id is not null))
				{
					ProcessCommand(id, parameters);
				}
			}
			catch (Exception ex)
			{
				// Parse failures and exceptions thrown by ProcessCommand are logged at error level
				// and not passed on.
				LogManager.Write(LogLevel.Error, TextResolver.ResolveText("", 63384), ex);
			}
		}

		protected abstract void ProcessCommand(string command, Dictionary<string, object> parameters);

		protected readonly WebWindow webWindow;
		/// <summary>
		/// Names are converted with the camel-back rule, members are opt-out, and a constructor is
		/// always called when reading.
		/// </summary>
		protected readonly JsonObjectContract contract = new JsonObjectContract
		{
			CallConstructor = CallConstructor.Always,
			MemberSerialization = MemberSerialization.OptOut,
			NameConversion = JsonNameConverter.StrictCamelBack
		};
	}
}
