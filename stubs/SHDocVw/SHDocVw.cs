// Stand-in for the SHDocVw interop assembly (Microsoft Internet Controls, a Windows COM type library that no
// served package carries). It declares only what 048's BrowserLauncher calls: the shell's window list and the
// browser windows in it, bound late by dispatch id. On Windows they reach the real COM objects; elsewhere
// creating ShellWindows fails, which BrowserLauncher already catches. Compiled into Galdezo.Deploy.
using System.Collections;
using System.Runtime.InteropServices;

namespace SHDocVw
{
    /// <summary>IShellWindows: the open shell and browser windows.</summary>
    [ComImport]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(ShellWindowsClass))]
    internal interface ShellWindows : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    /// <summary>CLSID_ShellWindows.</summary>
    [ComImport]
    [Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")]
    internal class ShellWindowsClass
    {
    }

    /// <summary>IWebBrowser2: one browser window.</summary>
    [ComImport]
    [Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface WebBrowser
    {
        [DispId(-515)]
        int HWND { get; }

        [DispId(402)]
        bool Visible { get; set; }

        [DispId(500)]
        void Navigate2(object URL, object Flags, object TargetFrameName, object PostData, object Headers);
    }
}
