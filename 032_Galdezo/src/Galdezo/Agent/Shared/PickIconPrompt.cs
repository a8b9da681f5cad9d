/*
 * Opens the Windows icon picker for a file and reports the chosen icon index. On other platforms,
 * on cancel or on error it returns false with index -1.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Galdezo.Agent.Shared.Mac;
using Galdezo.Logger;

namespace Galdezo.Agent.Shared;

public static class PickIconPrompt
{
	public static bool Show(string path, out int index, ulong? windowOwner = null)
	{
		try
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				var hWndOwner = (nint)(windowOwner ?? 0);
				if (hWndOwner != IntPtr.Zero)
				{
					if (!CredApi.IsWindow(hWndOwner))
						hWndOwner = IntPtr.Zero;
				}

				var buffer = new StringBuilder(path);
				var selectedIndex = 0;

				// The buffer starts as the path, and its length plus one is passed as capacity.
				// Only a return of 1 counts as a choice.
				if (CredApi.PickIconDialog(hWndOwner, buffer, buffer.Length + 1, ref selectedIndex) == 1)
				{
					index = selectedIndex;
					return true;
				}
			}
			else
				throw new PlatformNotSupportedException();
		}
		catch (Exception ex)
		{
			LogManager.Write(LogLevel.Warning, TextResolver.ResolveText("", 57435), ex);
		}

		index = -1;
		return false;
	}
}
