/*
 * P/Invoke binding for the Windows GDI AddFontResource, taking a font file path.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

internal static class Gdi32Interop
{
    [DllImport("gdi32.dll", EntryPoint = "AddFontResource")]
    [SupportedOSPlatform("windows")]
    internal static extern int AddFontResource(string path);
}
