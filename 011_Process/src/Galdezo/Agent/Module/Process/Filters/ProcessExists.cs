/*
 * Checks whether a process with a given name is running and yields one handler for the filter's
 * configured context. The name is expanded through the context's variables, cut down to a file
 * name, and compared case-insensitively against the running processes. On Windows the search is
 * limited to the environment's user session when one is set. On macOS the main module's name is
 * preferred over the process name. On any other platform the handler returns false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Galdezo.Agent.Module.Process.Filters;

public sealed class ProcessExists : FilterHandler<ProcessExists.Data>
{
    public sealed class Data : ContextData
    {
        public required string Name { get; init; }
    }

    
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(context.Filter.Context, filterContext =>
            {
                var name = filterContext.Variables.Parse(filterContext, filterContext.Data.Name, true);

                // Remove file extensions if specified
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a trailing ".exe", in any letter case, takes this branch. Other
                    // suffixes go to the else branch unchanged apart from the file-name step.
                    name = VfsEntry.GetFileNameWithoutExtension(name);
                }
                else
                {
                    name = VfsEntry.GetFileName(name);
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Windows
                    foreach (var process in System.Diagnostics.Process.GetProcesses())
                    {
                        // With no user session, processes in every session are candidates. With a
                        // session, processes whose session ID differs are skipped.
                        if (filterContext.Environment.UserSession is not null)
                        {
                            var sessionId = process.GetSessionId();
                            if (sessionId != filterContext.Environment.UserSession.ID)
                            {
                                continue;
                            }
                        }

                        var processName = process.ProcessName;
                        if (string.Equals(name, processName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // macOS - case insensitive comparison
                    foreach (var process in System.Diagnostics.Process.GetProcesses())
                    {
                        string processName;
                        try
                        {
                            // Reading MainModule can throw for processes the agent cannot inspect,
                            // so the catch falls back to ProcessName.
                            processName = process.MainModule?.ModuleName ?? process.ProcessName;
                        }
                        catch
                        {
                            processName = process.ProcessName;
                        }

                        // An empty or null name from either source never counts as a match.
                        if (!string.IsNullOrEmpty(processName) && 
                            string.Equals(name, processName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        );
    }
}
