/*
 * Shows a native folder picker and returns the chosen path. It returns null on cancel, on error,
 * or on platforms other than Windows and macOS. Every exception is logged as a warning and
 * swallowed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using Galdezo.Agent.Shared.Mac;

namespace Galdezo.Agent.Shared;

public sealed class PathPrompt
{
	public static string? Show(string title = "Browse For Folder", bool create = true, ulong? windowOwner = null)
	{
		string? filePath = null;
		try
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				var hWndOwner = (nint)(windowOwner ?? 0);
				// An owner handle that no longer names a window is dropped, so the dialog opens
				// with no owner.
				if (hWndOwner != IntPtr.Zero)
				{
					if (!CredApi.IsWindow(hWndOwner))
						hWndOwner = IntPtr.Zero;
				}

				var buffer = new StringBuilder(261); //MAX_PATH+1
				var pidl = IntPtr.Zero;
				CredApi.FolderBrowseInfo bi = default;

				bi.hwndOwner = hWndOwner;
				bi.pidlRoot = IntPtr.Zero;
				bi.lpfn = null;
				bi.lpszTitle = title;
				bi.ulFlags = 0;
				bi.lpfnCallbackData = null;
				bi.lParam = IntPtr.Zero;
				bi.iImage = 0;
				try
				{
					pidl = CredApi.BrowseForFolder(ref bi);

					//get the name of the folder
					if (CredApi.GetPathFromIdList(pidl, buffer) == 0)
						return null;
				}
				finally
				{
					// Runs even when the lookup fails, and freeing a zero pointer does nothing.
					Marshal.FreeCoTaskMem(pidl);
				}

				filePath = buffer.ToString();
			}
			else
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
				{
					// The create flag is used only on this path.
					if (NativeFileDialog.PickFolder(out filePath, create) != NativeFileDialog.DialogResult.Ok)
						return null;
				}
				else
					throw new PlatformNotSupportedException();
			}
		}
		catch (Exception ex)
		{
			Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Warning, TextResolver.ResolveText("", 62312), ex);
			return null;
		}

		return filePath;
	}
}
