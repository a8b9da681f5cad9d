/*
 * Restarts the device from the device context. On Windows it enables the shutdown privilege on the
 * agent's process token and then requests a restart with the configured message and timeout. On
 * macOS it runs a shell that sleeps for the timeout and then asks System Events to restart, and it
 * waits for that shell to finish. After either branch, and on any other platform, the handler
 * throws an AgentException carrying ShutdownRequestedResume.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Generic.Actions;

public sealed class Reboot : ActionHandler<Reboot.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        yield return new ActionContextHandler(ActionContext.Device, ctx => {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                using (Process current = Process.GetCurrentProcess()) {
                    IntPtr hToken = IntPtr.Zero;
                    // Each native step that fails throws a SystemException with its own resource
                    // message, so the restart is requested only after the privilege has been
                    // enabled.
                    if (!NativeShutdown.OpenProcessToken(current.Handle, 40, ref hToken))
                        throw new SystemException(ctx.Resource.Process.TokenErrorMessage);

                    NativeShutdown.TokenPrivileges tp = new() {
                        PrivilegeCount = 1,
                        Privileges = 0L,
                        Attributes = 2 //SE_PRIVILEGE_ENABLED
                    };

                    // The lookup writes the privilege's identifier into the single entry before it
                    // is enabled.
                    if (!NativeShutdown.LookupPrivilegeValue(null, "SeShutdownPrivilege", ref tp.Privileges))
                        throw new SystemException(ctx.Resource.Process.PrivilegeErrorMessage);
                    if (!NativeShutdown.AdjustTokenPrivileges(hToken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
                        throw new SystemException(ctx.Resource.Process.TokenAdjustmentMessage);
                    NativeShutdown.InitiateShutdown(null, ctx.Data.Message, (uint)ctx.Data.Timeout, false, true, 0x80000000u);
                }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
                using Process proc = Process.Start(new ProcessStartInfo("/bin/bash") {
                    UseShellExecute = false,
                    Arguments = $"-c \"sleep {(ctx.Data.Timeout > 0 ? ctx.Data.Timeout : 0)} && osascript -e 'tell app \\\"System Events\\\" to restart'\"",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                // Blocks for the full sleep and the osascript call before falling through to the
                // exception.
                proc.WaitForExit();
            }

            throw new AgentException(ctx.Resource.Process.UnsupportedPlatformMessage) {
                ResumeAction = ResumeAction.ShutdownRequestedResume
            };
        });
    }

    public sealed class Data : ContextData
    {
        public int Timeout { get; init; }
        public string? Message { get; init; }
    }
}
