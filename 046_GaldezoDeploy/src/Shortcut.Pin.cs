using System;
using System.Runtime.InteropServices;
using System.IO;

using Microsoft.Win32;

namespace Galdezo.Deploy
{
    /// <summary>
    /// Shortcut: Extends pinning features - stores shortcuts in the taskbar programs folder.
    /// </summary>
    public partial class Shortcut
    {
        /// <summary>
        /// Lookup execution environment for current taskbar by its location
        /// </summary>
        public static void EnableTaskbarPinSupport()
        {
            // path to shell Explorer.exe
            string path = null;

            using (var shellKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ShellStrings.TaskbarPinCommandKey, false))
            {
                if (shellKey != null)
                    path = shellKey.GetValue(ShellStrings.CommandHandlerValue) as string;
                if (path == null)
                    path = ShellStrings.DefaultCommandHandler;
            }

            // Assign a new shell to the specified path
            using (var shellKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(ShellStrings.TaskbarPinShellKey))
            {
                if (shellKey == null)
                    return;

                // Check if activated
                var value = shellKey.GetValue(ShellStrings.CommandHandlerValue) as string;
                if (value == null || !path.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    shellKey.SetValue(ShellStrings.CommandHandlerValue, path);
                    shellKey.SetValue(ShellStrings.TaskbarPinValueName, ShellStrings.TaskbarPinValueData);
                }
            }
        }

        public static void DisableTaskbarPinSupport()
        {
            // Open shell command registry node
            using (var shellKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ShellStrings.ShellKey, true))
            {
                // Remove the path
                if (shellKey != null)
                    shellKey.DeleteSubKeyTree(ShellStrings.TaskbarPinVerbKey, false);
            }
        }

        /// <summary>
        /// Save the current shortcut file to the specified position and possibly pin it to the specified negotiation target.
        /// </summary>
        /// <param name="filename">The target file name to be created.</param>
        /// <param name="target">The target where the entry should be pinned to (taskbar, startmenu or any shell location).</param>
        public void Save(string filename, PinTarget target = PinTarget.Custom)
        {
            switch (target)
            {
                case PinTarget.Taskbar:
                {
                    // Before pinning, a temporary directory is needed
                    string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString() + ShellStrings.TemporaryFolderSuffix);

                    // Create path
                    Directory.CreateDirectory(path);

                    try
                    {
                        // Create a fake file to be pinned by the current shell running in the taskbar
                        string temp = System.IO.Path.Combine(path, System.IO.Path.GetFileNameWithoutExtension(filename) + ShellStrings.ShortcutExtension);

                        // Now save to temporary location for pinning it to the taskbar
                        Marshal.ThrowExceptionForHR(shortcutSource.Save(temp, true));

                        // Invoke some taskbar procedure
                        InvokeVerb(temp, ShellStrings.TaskbarPinVerb);
                    }
                    finally
                    {
                        // Remove the directory including it's contents
                        Directory.Delete(path, true);
                    }
                    break;
                }

                default:
                    // Save to disk
                    Marshal.ThrowExceptionForHR(shortcutSource.Save(
                        filename.EndsWith(ShellStrings.ShortcutExtension, StringComparison.OrdinalIgnoreCase)
                            ? filename
                            : filename + ShellStrings.ShortcutExtension, true));
                    break;
            }
        }

        /// <summary>
        /// Check if the given shortcut file is pinned at the specified location
        /// </summary>
        public static bool Exists(string filename, PinTarget target = PinTarget.Custom)
        {
            return File.Exists(filename);
        }

        public static void Remove(string filename, PinTarget target = PinTarget.Custom)
        {
            switch (target)
            {
                case (PinTarget.Taskbar):
                    InvokeVerb(filename, ShellStrings.TaskbarUnpinVerb);

                    // alternative remove method - wipe file
                    if (File.Exists(filename))
                        File.Delete(filename);
                    break;

                default:
                    // alternative remove method - wipe file
                    if (File.Exists(filename))
                        File.Delete(filename);
                    break;
            }
        }
    }
}
