#nullable enable

using System.Diagnostics;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

/// <summary>
/// Attaches and detaches disk images (VHD, VHDX, ISO) on Windows with the Storage module's
/// Mount-DiskImage and Dismount-DiskImage, mounting the image's volume at the given folder.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsDiskBackend : IAgentLogger
{
	private static string Quote( string value ) => "'" + value.Replace( "'", "''" ) + "'";

	private static void Run( string script )
	{
		var startInfo = new ProcessStartInfo( "powershell.exe" )
		{
			ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference = 'Stop'; " + script },
			UseShellExecute = false,
			RedirectStandardError = true,
			RedirectStandardOutput = true
		};
		using var process = Process.Start( startInfo ) ?? throw new AgentException( "Unable to start powershell.exe" );
		process.StandardOutput.ReadToEnd();
		var error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		if (process.ExitCode != 0)
		{
			throw new AgentException( "Disk image command failed with exit code " + process.ExitCode + (string.IsNullOrEmpty( error ) ? "" : ": " + error.Trim()) );
		}
	}

	void IAgentLogger.WriteEntry( string path, string mountPoint, bool readOnly )
	{
		if (string.IsNullOrEmpty( mountPoint ))
		{
			return;
		}

		if (!mountPoint.EndsWith( "\\" ))
		{
			mountPoint += "\\";
		}

		Run( "$image = Mount-DiskImage -ImagePath " + Quote( path ) + " -Access " + (readOnly ? "ReadOnly" : "ReadWrite") + " -NoDriveLetter -PassThru; " +
			 "$volume = $image | Get-Volume | Select-Object -First 1; " +
			 "mountvol " + Quote( mountPoint ) + " $volume.Path" );
	}

	void IAgentLogger.WriteNotice( string path, string? mountPoint )
	{
		if (!string.IsNullOrWhiteSpace( mountPoint ))
		{
			Run( "mountvol " + Quote( mountPoint.EndsWith( "\\" ) ? mountPoint : mountPoint + "\\" ) + " /D" );
		}

		Run( "Dismount-DiskImage -ImagePath " + Quote( path ) + " | Out-Null" );
	}
}
