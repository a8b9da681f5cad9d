using System.Windows.Forms;
using Galdezo.Json.Rpc;

internal class BrowserRpcService : RpcService
{
	/// <summary>
	/// Opens a webpage in overlay
	/// </summary>
	/// <param name="url">The URL to open</param>
	[RpcMethod(Name = "open")]
	public bool Open(string url, string target = "_blank", bool hidden = false, int closeAfter = 0)
	{
		if (hidden)
		{
			// Hidden
			EmbeddedBrowsers.OpenEmbedded(new System.Uri(url), target, closeAfter);
		}
		else
		{
			// Not hidden
			BrowserRegistry.OpenOnNewThread(new System.Uri(url), target, closeAfter);
		}
		
		return true;
	}
}
