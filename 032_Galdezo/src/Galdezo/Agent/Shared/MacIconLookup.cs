using System.Diagnostics;
using System.Runtime.Versioning;

namespace Galdezo.Agent.Shared;

/// <summary>
/// The icon the macOS Finder shows for a file (NSWorkspace), as PNG bytes, read through
/// JavaScript for Automation (osascript).
/// </summary>
[SupportedOSPlatform("osx")]
internal static class MacIconLookup
{
    private const string Script =
        "function run(argv) {" +
        " ObjC.import('AppKit');" +
        " var image = $.NSWorkspace.sharedWorkspace.iconForFile(argv[0]);" +
        " var rep = $.NSBitmapImageRep.imageRepWithData(image.TIFFRepresentation);" +
        " var png = rep.representationUsingTypeProperties($.NSBitmapImageFileTypePNG, $());" +
        " png.writeToFileAtomically(argv[1], true);" +
        "}";

    internal static byte[]? GetDefaultIconBytes(string path)
    {
        var output = Path.GetTempFileName();
        try
        {
            var startInfo = new ProcessStartInfo("/usr/bin/osascript")
            {
                ArgumentList = { "-l", "JavaScript", "-e", Script, path, output },
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(startInfo);
            if (process == null)
                return null;
            process.WaitForExit();
            if (process.ExitCode != 0)
                return null;

            var data = File.ReadAllBytes(output);
            return data.Length > 0 ? data : null;
        }
        finally
        {
            File.Delete(output);
        }
    }
}
