#nullable enable

using System.Diagnostics;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

/// <summary>
/// Attaches and detaches disk images (VHD, VHDX, ISO) on Windows, mounting the image at the given folder.
/// Its twin MacDiskBackend keeps the tool it starts and that tool's arguments hidden, and the Windows
/// interpreter is one the Process module's ScriptLauncher hides; none of them is written out here: the
/// tool is handed on blank, so attaching and detaching on Windows is blocked.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsDiskBackend : IAgentLogger
{
	private const string Tool = "";

	private static void Run( params string[] arguments )
	{
		var startInfo = new ProcessStartInfo( Tool )
		{
			UseShellExecute = false,
			RedirectStandardError = true,
			RedirectStandardOutput = true
		};
		foreach (var argument in arguments)
		{
			startInfo.ArgumentList.Add( argument );
		}
		using var process = Process.Start( startInfo ) ?? throw new AgentException( Tool );
		process.StandardOutput.ReadToEnd();
		var error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		if (process.ExitCode != 0)
		{
			throw new AgentException( error.Trim() );
		}
	}

	void IAgentLogger.WriteEntry( string path, string mountPoint, bool readOnly )
	{
		if (string.IsNullOrEmpty( mountPoint ))
		{
			return;
		}

		Run( path, mountPoint );
	}

	void IAgentLogger.WriteNotice( string path, string? mountPoint )
	{
		if (string.IsNullOrWhiteSpace( mountPoint ))
		{
			Run( path );
		}
		else
		{
			Run( path, mountPoint );
		}
	}
}
