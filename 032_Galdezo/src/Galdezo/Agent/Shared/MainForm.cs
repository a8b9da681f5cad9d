/*
 * Holds one static, settable web window reference shared by its callers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Galdezo.Json;
using Galdezo.WebWindow;

namespace Galdezo.Agent.Shared;

public static class MainForm
{
	public static WebWindow.WebWindow? Form { get; set; }
}
