using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Galdezo.Deploy
{
    /// <summary>
    /// Shortcut: Invokes shell verbs on shortcut files.
    /// </summary>
    public partial class Shortcut
    {
        /// <summary>
        /// Invokes the given shell verb on a shortcut file - may throw exceptions
        /// </summary>
        /// <param name="filename">The shortcut file to verb</param>
        /// <param name="verb">The shortcut verb</param>
        private static void InvokeVerb(string filename, string verb)
        {
            // Check if file exists
            if (File.Exists(filename) == false) throw new FileNotFoundException(filename);

            // Attempt to invoke verb using the context menu of the shell item
            try
            {
                TryUserDeveloperVerb(filename, verb);
            }
            catch
            {
                // Attempt to invoke verb using the shell application interface
                try
                {
                    TryUserVerb(filename, verb);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Attempt to invoke verb using the shell application interface
        /// </summary>
        private static void TryUserVerb(string filename, string verb)
        {
            // Attempt to initialize the shell interface
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));

            // Initialize paths
            string path = System.IO.Path.GetDirectoryName(filename);
            string name = System.IO.Path.GetFileName(filename);

            // Resolve shell paths
            dynamic directory = shell.NameSpace(path);
            dynamic item = directory.ParseName(name);

            // Invoke specific verb argument
            item.InvokeVerb(verb);

            // Release the shell interface
            shell = null;
        }

        /// <summary>
        /// Attempt to invoke verb using the context menu of the shell item
        /// </summary>
        private static void TryUserDeveloperVerb(string filename, string verb)
        {
            // Resolve the shell item of the given file
            IShellItem item;
            int result = NativeMethods.SHCreateItemFromParsingName(filename, IntPtr.Zero, typeof(IShellItem).GUID, out item);
            Marshal.ThrowExceptionForHR(result);

            // Attempt to grab context menu interface
            IContextMenu menu;
            Marshal.ThrowExceptionForHR(item.BindToHandler(IntPtr.Zero, new Guid(ShellStrings.ContextMenuHandlerId),
                typeof(IContextMenu).GUID, out menu));

            // Create a temporary menu
            ContextMenu main = new ContextMenu();

            // Do initialize shell menu
            int check = menu.QueryContextMenu(
                main.Handle,
                0,
                0,
                -1,
                0);

            // Validate HRESULT issuess
            Marshal.ThrowExceptionForHR(check);

            // Resolve item count
            int count = NativeMethods.GetMenuItemCount(main.Handle);
            int progID = -1;

            // Process all items
            for (int i = 0; i < count; i++)
            {
                // Grab current menu handle
                int submenu = NativeMethods.GetSubMenu(main.Handle, i);

                // Ensure it doesnt fail (nullptr)
                if (submenu < 0) continue;

                // Attempt to grab canonical name from IContextMenu
                StringBuilder name = new StringBuilder(256, 256);

                // Validate everything is working, otherwise ignore
                if (menu.GetCommandString(submenu, 0x00000004, 0, name, name.Capacity) < 0) continue;

                // Check for equal name matches
                if (string.Equals(verb, name.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    progID = submenu;
                    break;
                }
            }

            // If we failed to grab verb, try alternative approach
            if (progID == -1)
            {
                for (int i = 0; i < check; i++)
                {
                    // Attempt to grab canonical name from IContextMenu
                    StringBuilder name = new StringBuilder(256, 256);

                    // Validate everything is working, otherwise ignore
                    if (menu.GetCommandString(i, 0x00000004, 0, name, name.Capacity) < 0) continue;

                    // Check for internal open package verb match
                    if (string.Equals("open", name.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Store the command ID
                        progID = i;
                        break;
                    }

                    // Fallback, first entry is MOST LIKELY to be show in explorer.exe
                    if (string.Equals(verb, name.ToString(), StringComparison.OrdinalIgnoreCase))
                        // Store the command ID
                        progID = i;
                }
            }

            // Check command ID, exception when command could not be found in any way
            if (progID < 0) throw new SystemException(string.Format("Verb '{0}' could not be found", verb));

            // Possible verb-Entry
            CMINVOKECOMMANDINFO ii = new CMINVOKECOMMANDINFO
            {
                cbSize = Marshal.SizeOf(typeof(CMINVOKECOMMANDINFO)),
                lpVerb = (IntPtr) progID
            };

            // Invoke the verb using undocumented feature
            Marshal.ThrowExceptionForHR(menu.InvokeCommand(ref ii));
        }
    }
}
