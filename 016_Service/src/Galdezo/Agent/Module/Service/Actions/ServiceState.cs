/*
 * Drives a named service to a requested state on the device. On Windows it uses ServiceController;
 * on macOS it runs launchctl. Create yields a single handler whose delegate resolves the name,
 * branches by runtime platform and then by the requested action. On Windows, each action does
 * nothing if the service is already in the target state. Otherwise it sends the command, unless a
 * matching pending state shows the change is already underway, and can then wait up to Timeout
 * seconds. On macOS only Start and Stop are handled, and on any other platform the delegate does
 * nothing.
 */
using Galdezo.Agent.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.InteropServices;

namespace Galdezo.Agent.Module.Service.Actions
{
    /// <summary>
    /// Action for managing the state of services on Windows and OSX
    /// </summary>
    public sealed class ServiceState : ActionHandler<ServiceState.Data>
    {
        /// <summary>
        /// Action to be invoked
        /// </summary>
        public enum ServiceActionType
        {
            /// <summary>
            /// None has no case in either platform switch, so choosing it leaves the service
            /// untouched.
            /// </summary>
            None,
            Start,
            Stop,
            Pause,
            Resume
        }

        /// <summary>
        /// Data
        /// </summary>
        public sealed class Data : ContextData
        {
            /// <summary>
            /// Service name
            /// </summary>
            public string Name { get; init; }
            /// <summary>
            /// The action to execute
            /// </summary>
            public ServiceActionType Action { get; init; }
            /// <summary>
            /// Wait until action is completed by the service
            /// </summary>
            public bool Wait { get; init; }
            /// <summary>
            /// Bring timeout
            /// </summary>
            public int Timeout { get; init; } = 60;
        }
        /// <summary>
        /// Yields exactly one handler bound to the Device context; all service work sits inside its
        /// delegate, so nothing is queried or changed until that delegate is invoked with its
        /// context c.
        /// </summary>
        public override IEnumerable<ActionHandler<Data>.ActionContextHandler> Create(ActionExecuteContext context)
        {
            yield return new ActionContextHandler(ActionContext.Device, c =>
            {
                // The configured name goes through the variable parser first; the resolved text,
                // not the raw setting, is used for the lookup, the launchctl target and every
                // error message.
                var name = c.Variables.Parse(c, c.Data.Name);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    var service = new ServiceController(name);
                    switch (c.Data.Action)
                    {
                        case ServiceActionType.Start:
                            // A service already running needs no command and no wait, so the case
                            // ends here even when Wait is set.
                            if (service.Status == ServiceControllerStatus.Running)
                            {
                                break;
                            }

                            // A StartPending status means a start is already in progress, so no
                            // second Start is sent; control still falls through to the optional
                            // wait for Running.
                            if (service.Status != ServiceControllerStatus.StartPending)
                            {
                                service.Start();
                            }

                            // Without Wait the start request is issued and the handler returns at
                            // once, leaving the result unchecked.
                            if (c.Data.Wait == false)
                            {
                                break;
                            }

                            try
                            {
                                // Timeout is in seconds, so the default of 60 lets WaitForStatus
                                // block for up to one minute before it throws the ServiceProcess
                                // TimeoutException caught below.
                                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(c.Data.Timeout));
                            }
                            catch (System.ServiceProcess.TimeoutException ex)
                            {
                                // The timeout is rethrown as an AgentException that names the
                                // service and keeps the original exception as its inner cause.
                                throw new AgentException("Service '" + name + "' failed to start in a timely manner", ex);
                            }
                            break;

                        // Stop follows the same steps as Start, with Stopped as the finished state
                        // and StopPending as the in-progress state that suppresses a second Stop
                        // call.
                        case ServiceActionType.Stop:
                            if (service.Status == ServiceControllerStatus.Stopped)
                            {
                                break;
                            }

                            if (service.Status != ServiceControllerStatus.StopPending)
                            {
                                service.Stop();
                            }

                            if (c.Data.Wait == false)
                            {
                                break;
                            }

                            try
                            {
                                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(c.Data.Timeout));
                            }
                            catch (System.ServiceProcess.TimeoutException ex)
                            {
                                throw new AgentException("Service '" + name + "' failed to stop in a timely manner", ex);
                            }
                            break;

                        // Pause follows the same steps, with Paused as the finished state and
                        // PausePending as the in-progress state.
                        case ServiceActionType.Pause:
                            if (service.Status == ServiceControllerStatus.Paused)
                            {
                                break;
                            }

                            if (service.Status != ServiceControllerStatus.PausePending)
                            {
                                service.Pause();
                            }

                            if (c.Data.Wait == false)
                            {
                                break;
                            }

                            try
                            {
                                service.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromSeconds(c.Data.Timeout));
                            }
                            catch (System.ServiceProcess.TimeoutException ex)
                            {
                                throw new AgentException("Service '" + name + "' failed to pause in a timely manner", ex);
                            }
                            break;

                        // Resume counts Running as done and ContinuePending as in progress, and it
                        // waits for Running as its target.
                        case ServiceActionType.Resume:
                            if (service.Status == ServiceControllerStatus.Running)
                            {
                                break;
                            }

                            if (service.Status != ServiceControllerStatus.ContinuePending)
                            {
                                service.Continue();
                            }

                            if (c.Data.Wait == false)
                            {
                                break;
                            }

                            try
                            {
                                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(c.Data.Timeout));
                            }
                            catch (System.ServiceProcess.TimeoutException ex)
                            {
                                throw new AgentException("Service '" + name + "' failed to start in a timely manner", ex);
                            }
                            break;
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Builds the launchctl domain prefix. With a User action context and a known
                    // session, UserID 501 and name com.example.agent give
                    // "gui/501/com.example.agent"; any other case uses "system/".
                    var session = string.Empty;
                    if (c.Action.Context == ActionContext.User && c.Environment.UserSession != null)
                    {
                        session = "gui/" + c.Environment.UserSession.UserID + "/";
                    }
                    else
                    {
                        session = "system/"; ;
                    }

                    // Only Start and Stop have cases here, so Pause, Resume and None have no
                    // effect on macOS.
                    switch (c.Data.Action)
                    {
                        case ServiceActionType.Start:
                            // Runs launchctl bootstrap on the domain-prefixed name, with an
                            // argument list rather than a shell and no window. The output streams
                            // are redirected, so they do not reach the agent's own console.
                            using (var p = Process.Start(new ProcessStartInfo("launchctl")
                            {
                                UseShellExecute = false,
                                ArgumentList = { "bootstrap", session + name },
                                RedirectStandardError = true,
                                RedirectStandardInput = true,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                            }))
                            {
                                // Without Wait the process is only launched and then disposed, and
                                // its exit code is never read.
                                if (c.Data.Wait == true)
                                {
                                    p.WaitForExit();

                                    // Exit codes 0 and 3 count as success and 113 raises a
                                    // not-found error. Any other code ends the delegate with a
                                    // plain return, so it is not reported as a failure.
                                    switch (p.ExitCode)
                                    {
                                        case 0:
                                        case 3:
                                            break;
                                        case 113:
                                            throw new AgentException("Failed to start service '" + name + "'. Not found");
                                        default:
                                            return;
                                    }
                                }
                            }
                            break;
                        case ServiceActionType.Stop:
                            // Stop runs launchctl bootout on the same domain-prefixed target, with
                            // the extra -w argument placed before it.
                            using (var p = Process.Start(new ProcessStartInfo("launchctl")
                            {
                                UseShellExecute = false,
                                ArgumentList = { "bootout", "-w", session + name },
                                RedirectStandardError = true,
                                RedirectStandardInput = true,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                            }))
                            {
                                if (c.Data.Wait == true)
                                {
                                    p.WaitForExit();

                                    // Uses the same exit-code mapping as Start: 0 and 3 pass, 113
                                    // throws not found, and anything else returns silently.
                                    switch (p.ExitCode)
                                    {
                                        case 0:
                                        case 3:
                                            break;
                                        case 113:
                                            throw new AgentException("Failed to stop service '" + name + "'. Not found");
                                        default:
                                            return;
                                    }
                                }
                            }
                            break;
                    }
                }
            });
        }
    }
}
