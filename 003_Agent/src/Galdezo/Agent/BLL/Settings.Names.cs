namespace Galdezo.Agent.BLL;

/// <summary>
/// The ids of the settings the agent knows; the server sends settings under these names (PascalCase, as its own).
/// </summary>
public partial class Settings
{
    public const string CacheContentServers = nameof(CacheContentServers);
    public const string CacheEnabled = nameof(CacheEnabled);
    public const string CacheOffline = nameof(CacheOffline);
    public const string CachePackageTempPath = nameof(CachePackageTempPath);
    public const string CacheAutoClean = nameof(CacheAutoClean);
    public const string CacheExpireContent = nameof(CacheExpireContent);
    public const string CacheExpireUnusedContent = nameof(CacheExpireUnusedContent);
    public const string TriggersEnabled = nameof(TriggersEnabled);
    public const string TriggersPrimary = nameof(TriggersPrimary);
    public const string LauncherEnabled = nameof(LauncherEnabled);
    public const string LauncherState = nameof(LauncherState);
    public const string LauncherX = nameof(LauncherX);
    public const string LauncherY = nameof(LauncherY);
    public const string LauncherWidth = nameof(LauncherWidth);
    public const string LauncherHeight = nameof(LauncherHeight);
    public const string LauncherStart = nameof(LauncherStart);
    public const string LauncherDevTools = nameof(LauncherDevTools);
    public const string LauncherTiles = nameof(LauncherTiles);
    public const string LauncherMinimal = nameof(LauncherMinimal);
    public const string LauncherContextMenu = nameof(LauncherContextMenu);
    public const string LauncherSideMenu = nameof(LauncherSideMenu);
    public const string LauncherClose = nameof(LauncherClose);
    public const string ContextEnabled = nameof(ContextEnabled);
    public const string ContextSSO = nameof(ContextSSO);
    public const string ContextTimeout = nameof(ContextTimeout);
    public const string ContextIdentitySource = nameof(ContextIdentitySource);
    public const string IconEnabled = nameof(IconEnabled);
    public const string IconPrimary = nameof(IconPrimary);
    public const string IconStartMenuPath = nameof(IconStartMenuPath);
    public const string RefreshInterval = nameof(RefreshInterval);
    public const string RefreshManual = nameof(RefreshManual);
    public const string NotificationsEnabled = nameof(NotificationsEnabled);
    public const string NotificationsExit = nameof(NotificationsExit);
    public const string NotificationsTimeout = nameof(NotificationsTimeout);
    public const string DeploymentTriggers = nameof(DeploymentTriggers);
    public const string DeploymentCancel = nameof(DeploymentCancel);
    public const string DeploymentReboot = nameof(DeploymentReboot);
    public const string DeploymentAutostartEnabled = nameof(DeploymentAutostartEnabled);
    public const string DeploymentAutostartDeployment = nameof(DeploymentAutostartDeployment);
    public const string DeploymentAutostartTimer = nameof(DeploymentAutostartTimer);
    public const string DeploymentAutostartRef = nameof(DeploymentAutostartRef);
    public const string EventsEnabled = nameof(EventsEnabled);
    public const string EventsInterval = nameof(EventsInterval);
    public const string TasksRemoteEnabled = nameof(TasksRemoteEnabled);
    public const string TasksRemotePrimary = nameof(TasksRemotePrimary);
    public const string TasksRemoteInterval = nameof(TasksRemoteInterval);
    public const string WebSocketEnabled = nameof(WebSocketEnabled);
}
