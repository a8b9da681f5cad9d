// Stand-in for the Windows Forms ContextMenu, which .NET 10 no longer has (and a plain net10.0 target has no
// Windows Forms at all). 046's Shortcut.Programs only needs the handle of an empty popup menu for the shell to
// fill; this makes one with user32's CreatePopupMenu (Windows only). Compiled into Galdezo.Deploy.
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    internal sealed class ContextMenu
    {
        public IntPtr Handle { get; } = CreatePopupMenu();

        ~ContextMenu()
        {
            if (Handle != IntPtr.Zero)
                DestroyMenu(Handle);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll")]
        private static extern bool DestroyMenu(IntPtr menu);
    }
}
