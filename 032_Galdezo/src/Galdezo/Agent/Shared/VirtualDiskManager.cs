using System.Runtime.InteropServices;

namespace Galdezo.Agent.Shared;

public static class VirtualDiskManager
{
	private static readonly IAgentLogger devices;
	
	static VirtualDiskManager()
	{
		if (RuntimeInformation.IsOSPlatform( OSPlatform.Windows ))
		{
			devices = new WindowsDiskBackend();
		}
		else 
		if (RuntimeInformation.IsOSPlatform( OSPlatform.OSX ))
		{
			devices = new MacDiskBackend();
		}
		else
		{
			throw new PlatformNotSupportedException();
		}
	}

	public static void Attach( string path, string mountPoint, bool readOnly = false )
	{
		devices.WriteEntry(path, mountPoint, readOnly);
	}

	public static void Detach(string path, string? mountPoint = null)
	{
		devices.WriteNotice(path, mountPoint);
	}
}
