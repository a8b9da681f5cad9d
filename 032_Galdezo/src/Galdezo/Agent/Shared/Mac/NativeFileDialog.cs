using System.Diagnostics;

namespace Galdezo.Agent.Shared.Mac;

/// <summary>
/// The macOS open-file and choose-folder panels, shown through AppleScript (osascript).
/// </summary>
public static class NativeFileDialog
{
    public enum DialogResult
    {
        Ok,
        Cancel,
        Error
    }

    /// <param name="expandPackages">Whether the panel shows the contents of packages (bundles).</param>
    public static DialogResult OpenDialog(out string? path, bool expandPackages = false)
    {
        return Choose(expandPackages ? "choose file with showing package contents" : "choose file", out path);
    }

    /// <param name="create">Whether a new folder may be made; the choose-folder panel always offers it.</param>
    public static DialogResult PickFolder(out string? path, bool create = true)
    {
        return Choose("choose folder", out path);
    }

    private static DialogResult Choose(string command, out string? path)
    {
        path = null;
        var startInfo = new ProcessStartInfo("/usr/bin/osascript")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add("-e");
        startInfo.ArgumentList.Add("POSIX path of (" + command + ")");

        using var process = Process.Start(startInfo);
        if (process == null)
            return DialogResult.Error;

        var output = process.StandardOutput.ReadToEnd().TrimEnd('\n');
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
            path = output;
            return DialogResult.Ok;
        }

        // AppleScript error -128: the user cancelled.
        return error.Contains("-128") ? DialogResult.Cancel : DialogResult.Error;
    }
}
