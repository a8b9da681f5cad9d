/*
 * Shows a native open-file dialog and returns the chosen path, or null when the user cancels, the
 * dialog fails or the platform is neither Windows nor macOS. On Windows it fills a common-dialog
 * structure from the title, filter and owner handle, and retries once without the owner if the
 * first attempt fails with an extended error. On macOS it hands off to NativeFileDialog and uses
 * only expandPackages, ignoring title, filter, followLinks and owner. Any exception, including the
 * one raised on other platforms, is logged and turned into null.
 */
using System;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared.Mac;
using Galdezo.Logger;

namespace Galdezo.Agent.Shared
{
    public sealed class FilePrompt
    {
        public static string? Show(string title, string filter, bool followLinks = false, ulong? windowOwner = null, bool expandPackages = false)
        {         
            try
            {
                // A null owner becomes a zero handle, which gives the dialog no parent window.
                var windowOwnerHandle = (IntPtr)(windowOwner ?? 0);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    if (windowOwnerHandle != IntPtr.Zero)
                    {
                        // A handle that no longer names a window is dropped so the dialog is not
                        // tied to a stale owner.
                        if (!CredApi.IsWindow(windowOwnerHandle))
                        {
                            windowOwnerHandle = IntPtr.Zero;
                        }
                    }

                    var flags = new CredApi.OpenFileNameInfo
                    {
                        structSize = Marshal.SizeOf(typeof(CredApi.OpenFileNameInfo)),
                        filter = string.IsNullOrWhiteSpace(filter) ? "All Files\0*.*\0" : (filter.Replace('|', '\0') + "\0\0"),
                        file = new string(new char[256]),
                        maxFile = new string(new char[256]).Length,
                        fileTitle = new string(new char[64]),
                        maxFileTitle = new string(new char[64]).Length,
                        title = title,
                        owner = windowOwnerHandle,
                    };
                    if (!followLinks) 
                    {
                        flags.flags |= 0x00100000; // OFN_NODEREFERENCELINKS
                    }

                    var result = CredApi.GetOpenFileName(ref flags);

                    if (result)
                    {
                        return flags.file;
                    }

                    // A failed call with no extended error is a cancel, so only a real error with
                    // an owner set gets the retry.
                    if (windowOwnerHandle != IntPtr.Zero && CredApi.CommDlgExtendedError() != 0)
                    {
                        flags.owner = IntPtr.Zero;

                        if (CredApi.GetOpenFileName(ref flags))
                        {
                            return flags.file;
                        }
                    }
                     
                    return null;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {                    
                    if (NativeFileDialog.OpenDialog(out var file, expandPackages) == NativeFileDialog.DialogResult.Ok)
                    {
                        return file;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    throw new PlatformNotSupportedException();
                }                
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Error, $"Unable to show file prompt", ex);                
            }

            return null;
        }
    }
}
