/*
 * Builds the text of a Remote Desktop (.rdp) connection file from the action's data, writes it to
 * a temp file, then opens that file with RemoteDesktopLauncher. Create yields two steps that share
 * the file path through State: the first, run in the user context, writes the file, and the
 * second, run in the action's own context, launches it. The first step must run before the second.
 */
using Galdezo.Agent.Shared;
using Galdezo.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galdezo.Agent.Module.Process.Actions;

public sealed class RemoteRdp : ActionHandler<RemoteRdp.Data, RemoteRdp.State>
{
	public sealed class Data : ContextData
	{
		/// <summary>
		/// Used when no port is set, so the address becomes "server:3389".
		/// </summary>
		private int port = 3389;

		public string Server { get; set; }

		public int Port
		{
			get
			{
				return port;
			}
			set
			{
				port = value;
			}
		}

		[JsonProperty(Name = "fullscreen")]
		public bool FullScreen { get; set; }

		[JsonProperty(Name = "multimon")]
		public bool MultiMonitor { get; set; }

		[JsonProperty(Name="remoteapp")]
		public string RemoteApp { get; set; }

		/// <summary>
		/// Starts empty, so leaving it unset turns every redirection flag off.
		/// </summary>
		public HashSet<string> Resources { get; set; } = new HashSet<string>();

		[JsonProperty(Name = "rdgateway")]
		public string RDGateway { get; set; }
	}

	public sealed class State : ContextState
	{
		public string RdpFile { get; set; }
	}

	private static string SingleLine(string value)
	{
		// Drops control characters such as CR and LF so a value cannot start a new line in the
		// file. Null stays null.
		return value == null ? null : new string(value.Where(c => !char.IsControl(c)).ToArray());
	}

	private static string BuildRdpContent(ActionExecuteContext context)
	{
		Data data = context.Data;
		string server = SingleLine(data.Server);
		string remoteApp = SingleLine(data.RemoteApp);
		string gateway = SingleLine(data.RDGateway);
		string zoneHost = SingleLine(context.Environment?.Zone?.Uri?.Host ?? string.Empty);
		// Example: RemoteApp "calc" with no gateway gives screen mode 2, remoteapplicationmode 1,
		// program "||calc", alternate shell "rdpinit" and gatewayusagemethod 0. With no RemoteApp,
		// screen mode is 2 only when FullScreen is set.
		return string.Format("full address:s:{0}:{1}\r\nscreen mode id:i:{2}\r\nuse multimon:i:{3}\r\nredirectclipboard:i:{4}\r\nredirectprinters:i:{5}\r\ndrivestoredirect:s:{6}\r\nnegotiate security layer:i:{7}\r\nremoteapplicationmode:i:{10}\r\nremoteapplicationname:s:{8}\r\nremoteapplicationprogram:s:{9}\r\nkdcproxyname:s:{13}\r\nauthentication level:i:0\r\nprompt for credentials:i:0\r\nenablecredsspsupport:i:1\r\ngatewayusagemethod:i:{12}\r\ngatewayhostname:s:{11}\r\ngatewaycredentialssource:i:0\r\npromptcredentialonce:i:0\r\nkdcproxyname:s:{13}\r\nallow font smoothing:i:1\r\nalternate shell:{14}\r\nremoteappqueryinactive:i:0\r\nshell working directory:", server, data.Port, (!string.IsNullOrWhiteSpace(remoteApp) || data.FullScreen) ? 2 : 1, data.MultiMonitor ? 1 : 0, data.Resources.Contains("clipboard") ? 1 : 0, data.Resources.Contains("printer") ? 1 : 0, data.Resources.Contains("drives") ? "*" : "", data.Resources.Contains("sound") ? 1 : 0, string.IsNullOrWhiteSpace(remoteApp) ? "" : remoteApp, string.IsNullOrWhiteSpace(remoteApp) ? "" : ("||" + remoteApp), string.IsNullOrWhiteSpace(remoteApp) ? 0 : 1, string.IsNullOrWhiteSpace(gateway) ? "" : gateway, string.IsNullOrWhiteSpace(gateway) ? 0 : 1, zoneHost, string.IsNullOrWhiteSpace(remoteApp) ? "" : "rdpinit");
	}

	public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
	{
		yield return new ActionContextHandler(ActionContext.User, delegate(ActionExecuteContext executeContext)
		{
			// Saves the path in State because the launch step reads it from there.
			executeContext.State.RdpFile = Galdezo.Agent.Shared.Agent.Instance.GetTempFile("rdp");
			File.WriteAllText(executeContext.State.RdpFile, BuildRdpContent(executeContext));
		});
		yield return new ActionContextHandler(context.Action.Context, delegate(ActionExecuteContext executeContext)
		{
			// Opens the file that the user-context step wrote.
			RemoteDesktopLauncher.Load(executeContext.State.RdpFile).Launch(executeContext, null, false);
		});
	}
}
