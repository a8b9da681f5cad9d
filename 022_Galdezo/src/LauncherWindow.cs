/*
 * Hosts one shared web window that shows the zone launcher page. It sizes and places the window
 * from user or zone configuration and writes its bounds back to user configuration when it closes.
 * ShowLauncher creates the window on the main window's thread when none is open. It then, on the
 * web window's thread, either reactivates a window already on the zone host or navigates to a
 * freshly built zone URI. The last URI used is kept in zoneUri, which NavigateToZone compares
 * against to skip repeat navigation. Script calls into the page handle refresh, session activation
 * and finishing file opens, and some fall back to reloading the zone page.
 */
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Ini;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.UserHost;
using Galdezo.UserHost.Properties;
using Action = System.Action;
using Galdezo.WebWindow;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

internal sealed class LauncherWindow
{
  /// <summary>
  /// Handed to the web window before each full navigation in ShowLauncher.
  /// </summary>
  private static string loadScreenContent = Resources.LoadScreenContent;
  /// <summary>
  /// Last zone URI navigated to or recorded. NavigateToZone uses it to skip navigating to the same
  /// address again.
  /// </summary>
  private static Uri? zoneUri = (Uri?) null;
  private static WebWindow? webWindow = (WebWindow) null;
  private static LoginExternalJS? loginExternalJS = (LoginExternalJS) null;
  /// <summary>
  /// Cleared through the IsManagedLauncher setter, which makes the getter return false whatever the
  /// configuration says.
  /// </summary>
  private static bool visible = true;

  public static bool IsManagedLauncher
  {
    get
    {
      // True only when the setter hasn't hidden the launcher, the zone enables it, an agent zone
      // is set, the mode is Normal or Background, and deployment is off; for example,
      // Deployment.Enabled = true gives false.
      if (LauncherWindow.visible && Configuration.Zone.Launcher.Enabled && !(Configuration.Agent.Zone == null) && (AgentProgram.CurrentMode == OperatingMode.Normal || AgentProgram.CurrentMode == OperatingMode.Background))
        return !Configuration.Agent.Deployment.Enabled;
      return false;
    }
    set => LauncherWindow.visible = value;
  }

  public static bool IsOpen
  {
    // A null window yields null here, which is not false, so IsOpen reports false.
    get => LauncherWindow.webWindow?.IsClosed == false;
  }

  private LauncherWindow()
  {
  }

  private static void InitializeWebWindow()
  {
    // An open window is closed before a new one replaces it in the shared field.
    if (LauncherWindow.webWindow != null && !LauncherWindow.webWindow.IsClosed)
      LauncherWindow.webWindow.Close(true);
    LauncherWindow.webWindow = new WebWindow(Resources.FormCaption, null, Configuration.Zone.Launcher.Close, true);
    LauncherWindow.loginExternalJS = new LoginExternalJS(LauncherWindow.webWindow, false);
    LauncherWindow.webWindow.SetDefaultIcon();
    // User size beats zone size, which beats the 1000x714 defaults, and the result is clamped to
    // at least 400x300; a zone width of 320 with no user width gives 400.
    int configuredWidth = Configuration.UserHost.Launcher.Width ?? Configuration.Zone.Launcher.Width ?? 1000;
    int? userHeight = Configuration.UserHost.Launcher.Height;
    int configuredHeight = userHeight ?? Configuration.Zone.Launcher.Height ?? 714;
    int width = Math.Clamp(configuredWidth, 400, int.MaxValue);
    int height = Math.Clamp(configuredHeight, 300, int.MaxValue);
    LauncherWindow.webWindow.Size = new Size(width, height);
    int? userCoordinate = Configuration.UserHost.Launcher.X;
    int? x = userCoordinate ?? Configuration.Zone.Launcher.X;
    userCoordinate = Configuration.UserHost.Launcher.Y;
    int? y = userCoordinate ?? Configuration.Zone.Launcher.Y;
    // The saved position is used only when both coordinates exist and the window rectangle
    // overlaps some monitor's work area. A window saved at X=5000 when every monitor ends at 1920
    // is centered instead.
    if (x.HasValue && y.HasValue && LauncherWindow.IsVisible(new Point(x.Value, y.Value), new Size(width, height)))
      LauncherWindow.webWindow.Location = new Point(x.Value, y.Value);
    else
      LauncherWindow.webWindow.SetLocationCenter();
    // The refresh runs on a pool thread; RefreshZoneState evaluates script and may call back into
    // the window through Invoke.
    LauncherWindow.webWindow.OnRefreshRequested += (sender, e) => Task.Run((Action) (() => LauncherWindow.RefreshZoneState()));
    LauncherWindow.webWindow.OnOpenURLRequested += (sender, url) => Browsers.OpenURL(null, url, BrowserType.Default, BrowserDisplayType.Normal);
    LauncherWindow.webWindow.OnOpenFileRequested += (sender, name) => LauncherWindow.OpenFast(name);
    // Saving on close means the next InitializeWebWindow picks up these user values ahead of the
    // zone's.
    LauncherWindow.webWindow.OnClosed += (sender, e) => LauncherWindow.SaveLocation();
  }

  private static bool IsVisible(Point location, Size size)
  {
    Rectangle rect = new Rectangle(location, size);
    // Reads the shared webWindow, so it must only run after InitializeWebWindow has assigned it.
    foreach (Galdezo.WebWindow.Monitor monitor in LauncherWindow.webWindow.Monitors)
    {
      if (monitor.WorkArea.IntersectsWith(rect))
        return true;
    }
    return false;
  }

  private static void SaveLocation()
  {
    if (LauncherWindow.webWindow == null)
      return;
    Configuration.UserHost.Launcher.X = new int?(LauncherWindow.webWindow.Location.X);
    Configuration.UserHost.Launcher.Y = new int?(LauncherWindow.webWindow.Location.Y);
    Configuration.UserHost.Launcher.Width = new int?(LauncherWindow.webWindow.Size.Width);
    Configuration.UserHost.Launcher.Height = new int?(LauncherWindow.webWindow.Size.Height);
    try
    {
      // A failed save is only logged; the new bounds stay in the in-memory configuration.
      Configuration.Save(ConfigurationType.User);
    }
    catch (Exception ex)
    {
      LogManager.Write(LogLevel.Error, Resources.FailedToSaveClientConfiguration, ex);
    }
  }

  internal static void ShowLauncher()
  {
    if (Configuration.Agent.Zone == null)
    {
      LogManager.Write(LogLevel.Debug, Resources.ZoneUriNotSet);
    }
    else
    {
      if (!LauncherWindow.IsManagedLauncher)
        return;
      bool activate = true;
      // A new window leaves activate true. For an existing open window IsOpen is true, so activate
      // becomes false and the later steps leave it unactivated.
      AgentProgram.MainWindow.Invoke(() =>
      {
        if (LauncherWindow.webWindow == null || LauncherWindow.webWindow.IsClosed)
        {
          LauncherWindow.InitializeWebWindow();
        }
        else
        {
          activate = !LauncherWindow.IsOpen;
        }
      });
      LauncherWindow.webWindow.Invoke(() =>
      {
        LoginWindow.CloseLoginWindow();
        // Anything other than Maximized or Minimized maps to Normal.
        ActivationMode mode = Configuration.Agent.Launcher.State == Configuration.LauncherState.Maximized ? ActivationMode.Maximized : (Configuration.Agent.Launcher.State == Configuration.LauncherState.Minimized ? ActivationMode.Minimized : ActivationMode.Normal);
        string url = LauncherWindow.webWindow.GetURL();
        // LocationEquals compares only the host, so a page already on the zone host is not
        // reloaded even if its path or query differs.
        if (!LauncherWindow.webWindow.IsClosed && LauncherWindow.LocationEquals(url))
        {
          LogManager.Write(LogLevel.Debug, Resources.WebWindowAlreadyReferencingAuthenticationUri);
          if (activate)
            LauncherWindow.webWindow.Activate(mode);
          if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || mode == ActivationMode.Hidden)
            return;
          // On macOS the app usage mode is switched to Background once the launcher is shown.
          WebWindow.SetAppUsageMode(UsageMode.Background);
        }
        else
        {
          if (activate)
            LauncherWindow.webWindow.Activate(mode);
          LauncherWindow.webWindow.SetLoadScreenContent(LauncherWindow.loadScreenContent);
          // The assignment records the URI in zoneUri and navigates in a single step.
          LauncherWindow.webWindow.NavigateToUrl((LauncherWindow.zoneUri = LauncherWindow.GetZoneUri(AgentClient.IsEnabled)));
          if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || mode == ActivationMode.Hidden)
            return;
          WebWindow.SetAppUsageMode(UsageMode.Background);
        }
      });
    }
  }

  private static bool RedirectZonePage()
  {
    bool navigated = false;
    // With no window, Invoke is skipped and the method returns false.
    LauncherWindow.webWindow?.Invoke(() =>
    {
      if (LauncherWindow.webWindow.IsClosed)
      {
        navigated = false;
      }
      else
      {
        LauncherWindow.webWindow.NavigateToUrl((LauncherWindow.zoneUri = LauncherWindow.GetZoneUri(AgentClient.IsEnabled)));
        navigated = true;
      }
    });
    return navigated;
  }

  internal static bool RefreshZoneState(
    ZoneRefreshType refreshType = ZoneRefreshType.FullRefresh,
    TriggerEvent triggerEvent = TriggerEvent.Refresh,
    bool forced = false)
  {
    try
    {
      bool result;
      // Enum values are passed as numbers and the third argument is the negation of forced, so
      // forced=false sends 'true'. A null or non-boolean script result leaves result false.
      bool.TryParse(LauncherWindow.webWindow?.EvaluateScript(MainForm.Form, $"Galdezo.System.refreshZone('{(int) refreshType}', '{(int) triggerEvent}', '{(!forced).ToString().ToLowerInvariant()}')"), out result);
      return result;
    }
    catch
    {
      // Only a thrown exception leads here; unless forced, the page is reloaded and the result
      // reports whether navigation happened.
      return !forced && LauncherWindow.RedirectZonePage();
    }
  }

  private static Uri? GetZoneUri(bool initRedirect)
  {
    if (Configuration.Agent.Zone == null)
      return null;
    // With initRedirect the zone scheme is kept, a host is picked from resources by scheme, and
    // only the version is queried. Otherwise the path is resolved against the zone URI with
    // optional flags; for example, Minimal and SSO set with the other settings at their defaults
    // append &minimal&sso=true.
    return initRedirect ? new Uri($"{Configuration.Agent.Zone.Scheme}://{(Configuration.Agent.Zone.Scheme.Equals(Resources.ZoneScheme) ? Resources.ZoneHostForScheme : Resources.ZoneHostDefault)}/galdezo/zone/launcher?v={BuildInfo.MajorVersion}.{BuildInfo.MinorVersion}.{BuildInfo.BuildNumber}.{BuildInfo.Revision}") : new Uri(Configuration.Agent.Zone, $"/galdezo/zone/launcher?v={BuildInfo.MajorVersion}.{BuildInfo.MinorVersion}.{BuildInfo.BuildNumber}.{BuildInfo.Revision}{(string.IsNullOrWhiteSpace(Configuration.Zone.Login.IdentitySource) ? "" : "&source=" + Uri.EscapeDataString(Configuration.Zone.Login.IdentitySource))}{(Configuration.Zone.Launcher.Minimal ? "&minimal" : "")}{((Configuration.Zone.Launcher.SideMenu != null ? "&menu=" + Uri.EscapeDataString(Configuration.Zone.Launcher.SideMenu) : ""))}{(!Configuration.Zone.Launcher.ContextMenu ? "&isContextMenu=false" : "")}{(Configuration.Zone.Launcher.Tiles ? "&isTile=true" : "")}{(Configuration.Zone.Login.SSO ? "&sso=true" : "")}");
  }

  internal static void NavigateToZone()
  {
    if (!Configuration.Zone.Launcher.Enabled)
    {
      LauncherWindow.CloseWindow();
    }
    else
    {
      // A null URI means no agent zone, so nothing happens.
      Uri? zoneUrl = LauncherWindow.GetZoneUri(AgentClient.IsEnabled);
      if (zoneUrl == null)
        return;
      LauncherWindow.webWindow?.Invoke(() =>
      {
        if (zoneUrl.Equals((object) LauncherWindow.zoneUri))
          return;
        // zoneUri is updated even when the window is closed, so a later call with the same URI is
        // skipped.
        LauncherWindow.zoneUri = zoneUrl;
        if (LauncherWindow.webWindow?.IsClosed != false)
          return;
        LauncherWindow.webWindow.NavigateToUrl(zoneUrl);
      });
    }
  }

  internal static bool IsSessionActive()
  {
    bool result = false;
    if (LauncherWindow.webWindow?.IsClosed == false)
    {
      LauncherWindow.ShowLauncher();
      // Asks the page's frame element to activate. Any result other than "true" reloads the zone
      // page instead, and the return value then reports whether that navigation happened.
      bool.TryParse(LauncherWindow.webWindow.EvaluateScript(MainForm.Form, "typeof frameElement == 'object' && frameElement.Activate()"), out result);
      if (!result)
        result = LauncherWindow.RedirectZonePage();
    }
    return result;
  }

  private static bool LocationEquals(string url)
  {
    Uri? zoneUri = LauncherWindow.GetZoneUri(AgentClient.IsEnabled);
    if (zoneUri != null)
    {
      Uri result;
      // An unparsable URL, or no zone configured, gives false.
      if (Uri.TryCreate(url, UriKind.Absolute, out result))
        return result.Equals(zoneUri, UriComponents.Host, StringComparison.OrdinalIgnoreCase);
    }
    return false;
  }

  internal static void CloseWindow()
  {
    // Does nothing when no window was ever created.
    LauncherWindow.webWindow?.Invoke(() => LauncherWindow.webWindow.Close(true));
  }

  private static void OpenFast(string fileIdentifier)
  {
    // Lowercasing lets ".LNK" and ".Url" match the checks below.
    string lower = Path.GetExtension(fileIdentifier).ToLowerInvariant();
    Task.Run((Action) (() =>
    {
      // The page receives the file name without its extension and a target: the shortcut's path
      // for .lnk, the InternetShortcut URL (empty if absent) for .url, or the identifier itself
      // otherwise, each escaped for a JSON string.
      if (lower == ".lnk")
      {
        IShortcut shortcut = Shortcut.Create(fileIdentifier);
        LauncherWindow.webWindow.EvaluateScript(MainForm.Form, $"Galdezo.Shell.finishOpenFast(\"{Path.GetFileNameWithoutExtension(fileIdentifier).EscapeJsonValue()}\", \"{shortcut.Path.EscapeJsonValue()}\")");
      }
      else if (lower == ".url")
      {
        IniFile iniFile = IniFile.Create(fileIdentifier);
        LauncherWindow.webWindow.EvaluateScript(MainForm.Form, $"Galdezo.Shell.finishOpenFast(\"{Path.GetFileNameWithoutExtension(fileIdentifier).EscapeJsonValue()}\", \"{(iniFile.GetValue("InternetShortcut", "URL") ?? "").EscapeJsonValue()}\")");
      }
      else
        LauncherWindow.webWindow.EvaluateScript(MainForm.Form, $"Galdezo.Shell.finishOpenFast(\"{Path.GetFileNameWithoutExtension(fileIdentifier).EscapeJsonValue()}\", \"{fileIdentifier.EscapeJsonValue()}\")");
    }));
  }
}
