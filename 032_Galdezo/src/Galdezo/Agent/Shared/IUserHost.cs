using System.Collections.Generic;
using Galdezo.Agent.Shared.Credentials;

namespace Galdezo.Agent.Shared;

/// <summary>
/// Describes the user host interface to the shell.
/// </summary>
public interface IUserHost
{
    /// <summary>
    /// Makes the user host aware of new agent update information.
    /// </summary>
    /// <param name="data">Agent data.</param>
    void Update(AgentData data);
    /// <summary>
    /// These calls return nothing, so failures are not reported back to the shell.
    /// </summary>
    void ToggleOfflineMode(bool offline);
    void ToggleLauncher(bool show = true, bool startup = false);
    void Relog(bool resetWebSession = true);
    void Refresh(ZoneRefreshType type, TriggerEvent trigger, bool silent);
    
    /// <summary>
    /// Pending allows loading the zone but not enforcing it, while Denied ends enforcement
    /// silently.
    /// </summary>
    ApprovalState IsTrusted(ProcessContext processContext, string zone);
    /// <summary>
    /// The template supplies the target and type for the prompt.
    /// </summary>
    Credential PromptCredential(ProcessContext processContext, Credential template);
    /// <summary>
    /// index selects the action or filter within the supplied context.
    /// </summary>
    ActionExecuteResult ExecuteAction(ActionExecuteContext context, int index);
    FilterExecuteResult ExecuteFilter(FilterExecuteContext context, int index);
    void UpdatePackageIcons(List<PackageIcon> icons);

    /// <summary>
    /// Lets the host handle opening an URL. In cases it is unable to, it will return and expect the caller to open the requested URL.
    /// </summary>
    /// <param name="url">URL to open.</param>
    /// <param name="target">Represents the HTML target window (i.e. _blank).</param>
    /// <param name="hidden">Hide browser.</param>
    /// <param name="closeAfter">Automatically close browser after n seconds.</param>
    /// <returns>True when successful.</returns>
    bool OpenUrl(string url, string target = null, bool hidden = false, int closeAfter = 0);

    Dictionary<string, object> GetMetadata(ExecuteContext context, string path);

    string SelectFile(ProcessContext processContext, string title, string filter, bool followLinks = true, bool expandPackages = false);
    string SelectPath(ProcessContext processContext, string title, bool create);
    string SelectIcon(ProcessContext processContext, string title, string filter);

    /// <summary>
    /// A null size lets the host choose the icon size.
    /// </summary>
    byte[] ExtractIcon(ProcessContext processContext, string path, int? size);

    PrepareUploadResult PrepareUpload(string path);

    /// <summary>
    /// Returns null when no active window is known.
    /// </summary>
    ulong? GetActiveWindowHandle(ProcessContext processContext);
}
