/*
 * Acts as the agent's side of a JSON-RPC link to a process running in one user session, and
 * includes a static method that starts that process in a chosen session. Calls that need no answer
 * are sent with Notify, while calls that need a result use Request and block until the user
 * process replies. Methods that may show UI in the user process first call RefreshWindowHandle,
 * which asks the user process for the active window handle and stores it on the ProcessContext
 * before that context is sent. When the RPC connection drops, the handler removes the session and
 * logs out its zones.
 */
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Json.Rpc;
using Galdezo.Logger;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Galdezo.Agent.BLL;

public sealed class UserHost : IUserHost
{
    /// <summary>
    /// Set once, in UTC, when the instance is constructed, and exposed through CreatedAt.
    /// </summary>
    private readonly DateTime createdAt = DateTime.UtcNow;

    internal UserHost(RpcClient rpcClient, ProcessContext processContext)
    {
        this.rpcClient = rpcClient;
        this.processContext = processContext;

        // The handler reads this.ProcessContext.SessionId, so the instance must be built with a
        // non-null ProcessContext or a disconnect will throw.
        this.rpcClient.Disconnected += RpcClient_Disconnected;
    }

    private readonly RpcClient rpcClient;

    private readonly ProcessContext processContext;
    internal ProcessContext ProcessContext => this.processContext;

    public DateTime CreatedAt => this.createdAt;

    /// <summary>
    /// Uses double-checked locking, so at most one RPC per context fills the handle unless
    /// forceRefresh is set. A null context is ignored. If the lookup fails, 0 is stored, and
    /// because 0 is not null, later unforced calls return early without retrying. For example, on
    /// the first call a null handle leads to a failed request, so 0 is stored, and the next call
    /// returns at the first check.
    /// </summary>
    internal void RefreshWindowHandle(ProcessContext processContext, bool forceRefresh = false)
    {
        if (processContext is null)
        {
            return;
        }

        // This check runs without the lock, so the common case of an already-known handle never
        // blocks.
        if (processContext.WindowHandle is not null && forceRefresh == false)
        {
            return;
        }

        lock (processContext.WindowHandleLock)
        {
            // Checked again inside the lock because another thread may have set the handle while
            // this one waited.
            if (processContext.WindowHandle is not null && forceRefresh == false)
            {
                return;
            }

            // The RPC runs while the lock is held, so other callers for the same context wait for
            // it instead of sending duplicate requests.
            ulong? activeWindowHandle = this.GetActiveWindowHandle(processContext);

            processContext.WindowHandle = activeWindowHandle ?? 0;
        }
    }

    public void Update(AgentData data)
    {
        this.rpcClient.Notify("Update", new Dictionary<string, object?>
        {
            { "data", data }
        });
    }

    /// <summary>
    /// Refreshes the window handle first so the context sent to the user process carries it, then
    /// waits for the reply using the fixed timeout passed here.
    /// </summary>
    public ApprovalState IsTrusted(ProcessContext processContext, string zone)
    {
        this.RefreshWindowHandle(processContext);

        return this.rpcClient.Request<ApprovalState>("IsTrusted", 0x493E0, new Dictionary<string, object?>
        {
            { "processContext", processContext },
            { "zone", zone }
        });
    }

    public Shared.Credential? PromptCredential(ProcessContext processContext, Shared.Credential template)
    {
        this.RefreshWindowHandle(processContext);

        return this.rpcClient.Request<Shared.Credential?>("PromptCredential", -1, new Dictionary<string, object?>
        {
            { "processContext", processContext },
            { "template", template }
        });
    }

    /// <summary>
    /// A missing Environment gives a null Process, which RefreshWindowHandle ignores. After the
    /// reply, the state, variables and web actions from the result are copied back into the
    /// caller's context, so changes made in the user process are visible to the caller.
    /// </summary>
    public ActionExecuteResult ExecuteAction(ActionExecuteContext context, int index)
    {
        this.RefreshWindowHandle(context.Environment?.Process);

        ActionExecuteResult result = this.rpcClient.Request<ActionExecuteResult>("ExecuteAction", -1, new Dictionary<string, object?>
        {
            { "context", context },
            { "index", index }
        });

        context.State = result.State;
        context.Variables.Set(result.Variables);
        context.WebActions.Update(result.WebActions);

        return result;
    }

    /// <summary>
    /// Copies the result state into the context and converts any object sequence into a list of
    /// strings using ToString. For example, a sequence of 1 and 2 becomes "1" and "2". A string
    /// result is left unchanged, because it is IEnumerable&lt;char&gt;, and char, as a value type,
    /// does not match IEnumerable&lt;object&gt;.
    /// </summary>
    private static FilterExecuteResult ProcessFilterResult(FilterExecuteContext context, FilterExecuteResult result)
    {
        context.State = result.State;

        if (result.Result is IEnumerable<object> sequence)
        {
            List<string> values = [];

            foreach (object item in sequence)
            {
                values.Add(item.ToString()!);
            }

            result.Result = values;
        }

        return result;
    }

    /// <summary>
    /// Unlike the UI calls, this does not refresh the window handle and uses the Request overload
    /// without a timeout argument. It shares its post-processing with the async variant.
    /// </summary>
    public FilterExecuteResult ExecuteFilter(FilterExecuteContext context, int index)
    {
        FilterExecuteResult result = this.rpcClient.Request<FilterExecuteResult>("ExecuteFilter",
            new Dictionary<string, object?>
            {
                { "context", context },
                { "index", index }
            });

        return ProcessFilterResult(context, result);
    }

    /// <summary>
    /// Awaits the reply instead of blocking, then applies the same conversion as ExecuteFilter.
    /// </summary>
    public async Task<FilterExecuteResult> ExecuteFilterAsync(FilterExecuteContext context, int index)
    {
        FilterExecuteResult result = await this.rpcClient.RequestAsync<FilterExecuteResult>("ExecuteFilter",
            new Dictionary<string, object?>
            {
                { "context", context },
                { "index", index }
            });

        return ProcessFilterResult(context, result);
    }

    public void UpdatePackageIcons(List<PackageIcon> icons)
    {
        this.rpcClient.Notify("UpdatePackageIcons", new Dictionary<string, object?>
        {
            { "icons", icons }
        });
    }

    public void ToggleOfflineMode(bool offline)
    {
        this.rpcClient.Notify("ToggleOfflineMode", new Dictionary<string, object?>
        {
            { "offline", offline }
        });
    }

    /// <summary>
    /// Called with no arguments, it sends show as true and startup as false.
    /// </summary>
    public void ToggleLauncher(bool show = true, bool startup = false)
    {
        this.rpcClient.Notify("ToggleLauncher", new Dictionary<string, object?>
        {
            { "show", show },
            { "startup", startup }
        });
    }

    /// <summary>
    /// The returned bool is whatever the user process answers; no local check is made.
    /// </summary>
    public bool OpenUrl(string url, string? target = null, bool hidden = false, int closeAfter = 0)
    {
        return this.rpcClient.Request<bool>("OpenUrl", new Dictionary<string, object?>
        {
            { "url", url },
            { "target", target },
            { "hidden", hidden },
            { "closeAfter", closeAfter }
        });
    }

    public void Relog(bool resetWebSession = true)
    {
        this.rpcClient.Notify("Relog", new Dictionary<string, object?>
        {
            { "resetWebSession", resetWebSession }
        });
    }

    public void Refresh(ZoneRefreshType type, TriggerEvent trigger, bool silent)
    {
        this.rpcClient.Notify("Refresh", new Dictionary<string, object?>
        {
            { "type", type },
            { "trigger", trigger },
            { "silent", silent }
        });
    }

    /// <summary>
    /// Sends the full execute context and path and returns the dictionary as deserialized, without
    /// refreshing the window handle.
    /// </summary>
    public Dictionary<string, object?> GetMetadata(ExecuteContext context, string path)
    {
        return this.rpcClient.Request<Dictionary<string, object?>>("GetMetadata", -1, new Dictionary<string, object?>
        {
            { "context", context },
            { "path", path }
        });
    }

    /// <summary>
    /// Like the other selection and icon calls, it refreshes the handle so the user process has the
    /// window handle in the context it receives.
    /// </summary>
    public string? SelectFile(ProcessContext processContext, string? title, string? filter, bool followLinks = true, bool expandPackages = false)
    {
        this.RefreshWindowHandle(processContext);

        return this.rpcClient.Request<string?>("SelectFile", -1, new Dictionary<string, object?>
        {
            { "processContext", processContext },
            { "title", title },
            { "filter", filter },
            { "followLinks", followLinks },
            { "expandPackages", expandPackages }
        });
    }

    public string? SelectPath(ProcessContext processContext, string? title, bool create)
    {
        this.RefreshWindowHandle(processContext);

        return this.rpcClient.Request<string?>("SelectPath", -1, new Dictionary<string, object?>
        {
            { "processContext", processContext },
            { "title", title },
            { "create", create }
        });
    }

    public string? SelectIcon(ProcessContext processContext, string? title, string? filter)
    {
        this.RefreshWindowHandle(processContext);

        return this.rpcClient.Request<string?>("SelectIcon", -1, new Dictionary<string, object?>
        {
            { "processContext", processContext },
            { "title", title },
            { "filter", filter }
        });
    }

    public byte[]? ExtractIcon(ProcessContext processContext, string path, int? size)
    {
        this.RefreshWindowHandle(processContext);

        return this.rpcClient.Request<byte[]?>("ExtractIcon", -1, new Dictionary<string, object?>
        {
            { "processContext", processContext },
            { "path", path },
            { "size", size }
        });
    }

    /// <summary>
    /// Runs in this order: remove the session entry, log the disconnect, then log out all zones
    /// tied to that session ID.
    /// </summary>
    private void RpcClient_Disconnected(object? sender, EventArgs e)
    {
        UserSessions.Remove(this.ProcessContext.SessionId);

        LogManager.Write(LogLevel.Info, $"User process disconnected (#{this.ProcessContext.SessionId})");

        Zones.Logout(this.ProcessContext.SessionId);
    }

    public PrepareUploadResult PrepareUpload(string path)
    {
        return this.rpcClient.Request<PrepareUploadResult>("PrepareUpload", -1,
            new Dictionary<string, object?>
            {
                { "path", path }
            });
    }

    /// <summary>
    /// Any exception from the request, such as a timeout or a broken connection, is logged and
    /// turned into null so callers can continue; RefreshWindowHandle then stores 0.
    /// </summary>
    public ulong? GetActiveWindowHandle(ProcessContext processContext)
    {
        try
        {
            return this.rpcClient.Request<ulong?>("GetActiveWindowHandle", timeout: 2000,
                new Dictionary<string, object?>
                {
                    { "processContext", processContext }
                });
        }
        catch (Exception exception)
        {
            LogManager.Write(LogLevel.Error, "Failed to fetch window handle from active seat process.", exception);
            
            return null;
        }
    }

    /// <summary>
    /// Returns false without logging when not on Windows or not running as the SYSTEM account;
    /// WTSQueryUserToken only succeeds for LocalSystem callers.
    /// </summary>
    internal static bool LaunchUserHost(int sessionID, OperatingMode mode)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
        {
            return false;
        }

        if (WindowsIdentity.GetCurrent().IsSystem == false)
        {
            return false;
        }

        // All handles start as zero so the finally block can release only those actually acquired.
        IntPtr tokenDupe = IntPtr.Zero;
        IntPtr environmentBlock = IntPtr.Zero;
        ProcessNative.ProcessInformation processInformation = default;

        try
        {
            // Gets the primary token of the user logged on to the given session; the new process
            // runs under it.
            if (!WtsTokenNative.WTSQueryUserToken((uint)sessionID, out tokenDupe))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Passing false builds the block from the user's own profile instead of inheriting
            // this service's environment.
            if (!UserEnvNative.CreateEnvironmentBlock(out environmentBlock, tokenDupe, false))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            ProcessNative.StartupInfo startupInfo = new ProcessNative.StartupInfo();
            // Cb must hold the structure size, or CreateProcessAsUser rejects the startup info.
            startupInfo.Cb = Marshal.SizeOf(startupInfo);

            string program = Configuration.UserHostPath;
            StringBuilder arguments = new StringBuilder();

            // The command line starts with the program path in quotes, so a path containing spaces
            // is read as a single argument zero.
            arguments.Append('\"');
            arguments.Append(program);
            arguments.Append('\"');

            // Normal adds nothing, Hidden adds " -mode=silent", and any other mode adds " -mode="
            // with no value.
            if (mode != OperatingMode.Normal)
            {
                arguments.Append(" -mode=");

                if (mode == OperatingMode.Hidden)
                {
                    arguments.Append("silent");
                }
            }

            // UnicodeEnvironment is required because CreateEnvironmentBlock returns a Unicode
            // block. Passing null for the working directory makes the child inherit this process's
            // current directory.
            if (!ProcessNative.CreateProcessAsUser(tokenDupe, program, arguments, IntPtr.Zero, IntPtr.Zero, false, ProcessNative.ProcessCreationFlags.UnicodeEnvironment, environmentBlock, null, ref startupInfo, out processInformation))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            LogManager.Write(LogLevel.Info, $"UserHost successfully launched in {mode} mode in session #{sessionID}.");

            // Success means only that the process was created; it does not wait for the process to
            // connect back.
            return true;
        }
        catch (Exception exception)
        {
            // Each Win32 failure above is thrown with its last error code and ends up here as a
            // logged false.
            LogManager.Write(LogLevel.Error, $"LaunchProcessAsUser() failed on session #{sessionID}", exception);

            return false;
        }
        finally
        {
            // The nested try keeps a cleanup error from escaping the finally block. Closing the
            // process and thread handles does not stop the launched process.
            try
            {
                if (processInformation.Process != IntPtr.Zero)
                {
                    KernelNative.CloseHandle(processInformation.Process);
                }

                if (processInformation.Thread != IntPtr.Zero)
                {
                    KernelNative.CloseHandle(processInformation.Thread);
                }

                if (environmentBlock != IntPtr.Zero)
                {
                    // An environment block is freed with DestroyEnvironmentBlock, not CloseHandle.
                    UserEnvNative.DestroyEnvironmentBlock(environmentBlock);
                }

                if (tokenDupe != IntPtr.Zero)
                {
                    KernelNative.CloseHandle(tokenDupe);
                }
            }
            catch (Exception exception)
            {
                LogManager.Write(LogLevel.Error, $"LaunchProcessAsUser() failed to close resource handle(s) on session #{sessionID}", exception);
            }
        }
    }
}
