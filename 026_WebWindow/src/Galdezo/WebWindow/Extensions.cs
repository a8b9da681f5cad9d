using System;
using System.Reflection;
using System.Runtime.InteropServices;
namespace Galdezo.WebWindow
{
    #region Extensions
    /// <summary>
    /// A static class that contains some galdezo-webwindow specific extension methods.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Sets the default icon of the current executing application to the current webWindow object.
        /// </summary>
        /// <param name="webWindow">The webWindow object.</param>
        public static void SetDefaultIcon(this WebWindow webWindow)
        {
            String iconPath = Assembly.GetExecutingAssembly().Location;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                iconPath = iconPath.Substring(0, Math.Max(iconPath.LastIndexOf('/'), 0));
                iconPath = iconPath + ResourceStrings.DecryptText("", 62709);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                iconPath = iconPath.Substring(0, Math.Max(iconPath.LastIndexOf('\\'), 0));
                iconPath = iconPath + ResourceStrings.DecryptText("", 63189);
            }
            else
            {
                iconPath = iconPath.Substring(0, Math.Max(iconPath.LastIndexOf('/'), 0));
                iconPath = iconPath + ResourceStrings.DecryptText("", 60681);
            }
            webWindow.Invoke(() => webWindow.SetIconFile(iconPath));
        }
    }
    #endregion
}
