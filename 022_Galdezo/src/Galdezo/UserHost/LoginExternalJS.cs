/*
 * Handles commands sent by a login web page through the base script bridge. One command closes the
 * window, and another reads a token, a session id and a workspace flag from the input and passes
 * them to LoggedOn, which records the session with the agent.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using Galdezo.WebWindow;

namespace Galdezo.UserHost;

public sealed class LoginExternalJS : BaseExternalJS
{
	private readonly bool login;

	public LoginExternalJS(Galdezo.WebWindow.WebWindow? window = null, bool login = false)
		: base(window)
	{
		this.login = login;
	}

	protected override void ProcessCommand(string command, Dictionary<string, object> input)
	{
		if (command == ResourceStrings.lw("", 61703))
		{
			Close();
		}
		else if (command == ResourceStrings.lw("", 62398))
		{
			string token = ((input.TryGetValue(ResourceStrings.lw("", 60604), out var value) && value != null) ? value.ToString() : null);
			Guid result;
			Guid sessionId = Guid.TryParse((input.TryGetValue(ResourceStrings.lw("", 61851), out value) && value != null) ? value.ToString() : null, out result) ? result : Guid.Empty;
			// The workspace flag is true unless the key is present with a boolean false; a missing
			// key or a non-boolean value counts as true.
			bool workspace = !input.TryGetValue(ResourceStrings.lw("", 62713), out value) || ((value is bool) ? ((bool)value) : true);
			LoggedOn(token, sessionId, workspace);
		}
	}

	public void Close()
	{
		webWindow?.Close(wait: true);
	}

	public void LoggedOn(string? token, Guid sessionId, bool workspace = true)
	{
		LauncherWindow.IsManagedLauncher = workspace;
		try
		{
			AgentClient.SetWebSession(new WebSessionContext(sessionId, token));
		}
		catch (Exception ex)
		{
			// A failure to set the session is only logged, so the close check below still runs.
			LogManager.Write(LogLevel.Error, ResourceStrings.lw("", 61003), ex);
		}
		if (!workspace || login)
		{
			webWindow?.Close(wait: true);
		}
	}
}
