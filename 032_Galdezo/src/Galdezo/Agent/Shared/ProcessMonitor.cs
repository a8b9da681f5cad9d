using System.Diagnostics;

namespace Galdezo.Agent.Shared;

/// <summary>
/// A process a handler started and waits on: its exit code and redirected output. Disposing it ends
/// the process (and its children) when <c>killOnDispose</c> was given and it still runs.
/// </summary>
public sealed class ProcessMonitor : IDisposable
{
    private readonly Process process;
    private readonly bool killOnDispose;

    private ProcessMonitor(Process process, bool killOnDispose)
    {
        this.process = process;
        this.killOnDispose = killOnDispose;
    }

    /// <summary>Starts <paramref name="startInfo"/>; null when no process was started.</summary>
    public static ProcessMonitor? Execute(ProcessStartInfo startInfo, bool killOnDispose = true)
    {
        var process = Process.Start(startInfo);
        return process == null ? null : new ProcessMonitor(process, killOnDispose);
    }

    public int ExitCode => process.ExitCode;

    public StreamReader StandardOutput => process.StandardOutput;

    public StreamReader StandardError => process.StandardError;

    /// <summary>Waits up to <paramref name="milliseconds"/> (-1: without end); true when the process ended.</summary>
    public bool WaitForExit(int milliseconds = -1)
    {
        if (milliseconds < 0)
        {
            process.WaitForExit();
            return true;
        }
        return process.WaitForExit(milliseconds);
    }

    public void Dispose()
    {
        try
        {
            if (killOnDispose && !process.HasExited)
                process.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }
        process.Dispose();
    }
}
