using System;
using System.IO;
using System.Runtime.InteropServices;

using Galdezo.Deploy.Storage;
using Galdezo.Vfs;

namespace Galdezo.Deploy.FileSystem
{
    /// <summary>
    /// The system's font folder.
    /// </summary>
    public static class FontStore
    {
        public static string GetPath(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.DoNotVerify), name);
        }

        /// <summary>
        /// Copies the font file into the font folder (under the name given, else its own) as the policy allows,
        /// and returns its path there.
        /// </summary>
        public static string Copy(FileInfo file, CopyPolicy policy, CopyPolicyFlags flags, string name)
        {
            var target = new FileInfo(GetPath(name ?? file.Name));

            if (!CopyPolicyHelper.Check(file, target, policy, flags))
            {
                if (target.Exists && target.IsReadOnly)
                    target.IsReadOnly = false;

                file.CopyTo(target.FullName, true);
            }

            return target.FullName;
        }
    }

    /// <summary>
    /// Makes a font file available to the session (Windows).
    /// </summary>
    public static class Font
    {
        private const int HWND_BROADCAST = 0xffff;
        private const int WM_FONTCHANGE = 0x001D;

        public static void Install(string path)
        {
            if (AddFontResource(path) == 0)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            PostMessage(new IntPtr(HWND_BROADCAST), WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);
        }

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "AddFontResourceW", SetLastError = true)]
        private static extern int AddFontResource(string path);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
    }
}
