/*
 * Serves RPC calls from a user-side host process to the agent. It registers user sessions,
 * resolves credentials and content files, hands out temp file paths, reports ping and offline
 * capability, triggers zone refreshes, and applies one-time zone bootstrap data and device
 * settings. PreExecute opens an EnvironmentScope for the host's user session before every call,
 * and PostExecute resets it afterwards. Methods that receive an explicit context also open their
 * own nested scope with using, so zone lookups run against the caller's context. UserHost is
 * assigned internally after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Json.Rpc;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL
{
    internal sealed class AgentRpcService : RpcService, IAgent
    {
        private UserHost _userHost;

        public UserHost UserHost
        {
            get => _userHost;
            internal set => _userHost = value;
        }

        internal AgentRpcService()
        {
        }

        /// <summary>
        /// Before each RPC call, this looks up the session registered for the host process's
        /// session id and enters its context token. The scope object is not kept; PostExecute ends
        /// it through the static Reset. If no session is registered for that id, the scope receives
        /// a null token.
        /// </summary>
        protected override void PreExecute(string method)
        {
            base.PreExecute(method);
            new EnvironmentScope(UserSessions.Get(UserHost.ProcessContext.SessionId)?.GetContextToken(UserHost.ProcessContext, true));
        }

        protected override void PostExecute(string method)
        {
            EnvironmentScope.Reset();
            base.PostExecute(method);
        }

        /// <summary>
        /// Registers or updates the caller's user session and returns the zone configuration. It
        /// returns null when no host is attached yet or the data carries no context.
        /// </summary>
        [RpcMethod]
        public AgentData Update(UserSessionData data)
        {
            if (UserHost == null)
            {
                return null;
            }
            if (data.Context == null)
            {
                return null;
            }
            ProcessLaunchMode result = UserSessions.Register(data, UserHost, out SessionType sessionType);
            // Only zone changes and zone initialization are logged; every other launch mode passes
            // silently.
            switch (result)
            {
                case ProcessLaunchMode.ZoneChanged:
                    LogManager.Write(LogLevel.Info, $"UserSession[{data.Context.ID}]: Changed zone");
                    break;
                case ProcessLaunchMode.ZoneInitialized:
                    LogManager.Write(LogLevel.Info, $"UserSession[{data.Context.ID}]: Zone initialized");
                    break;
            }
            // For the enum's zero session type, this fetches the host's token with the flag false
            // (PreExecute passes true). It then starts a non-waiting full refresh of that token's
            // zone, triggered as GaldezoLogon.
            if (sessionType == 0)
            {
                EnvironmentContextToken token = UserSessions.Get(UserHost.ProcessContext.SessionId).GetContextToken(UserHost.ProcessContext, false);
                LogManager.Write(LogLevel.Info, $"Active WebSession[{data.WebSession.ID}]");
                token?.Zone?.Refresh(token, ZoneRefreshType.FullRefresh, TriggerEvent.GaldezoLogon, false, false);
            }
            return new AgentData
            {
                Configuration = Configuration.Zone
            };
        }

        /// <summary>
        /// Lookup order: workspace credentials first, then the zone's credentials read as System.
        /// Without a workspace, only the zone is searched and template credentials are returned
        /// unspecialized. The result is null when nothing is found.
        /// </summary>
        [RpcMethod]
        public Shared.Credential GetCredential(EnvironmentContext context, Guid id)
        {
            EnvironmentContextToken token = EnvironmentContextToken.Get(context, false);
            using (new EnvironmentScope(token))
            {
                Credential credential;
                if (token.Workspace != null)
                {
                    credential = token.Workspace.Credentials.Get(id, CacheBehavior.Default, CacheAccess.Read);
                    if (credential == null)
                    {
                        credential = token.Zone.Credentials.Get(EnvironmentContextToken.System, id, CacheBehavior.Default, CacheAccess.Read);
                    }
                    // A template credential is specialized through a prompt. If that yields
                    // nothing, a warning is logged and the call returns null instead of the raw
                    // template.
                    if (credential?.Type == CredentialType.Template)
                    {
                        Credential specialized = credential.PromptForTemplate(token);
                        if (specialized == null)
                        {
                            LogManager.Write(LogLevel.Warning, "Credential template " + credential.Name + " can't be specialized.");
                            return null;
                        }
                        credential = specialized;
                    }
                }
                else
                {
                    credential = token.Zone.Credentials.Get(EnvironmentContextToken.System, id, CacheBehavior.Default, CacheAccess.Read);
                }
                return credential?.ToSharedCredential(token);
            }
        }

        /// <summary>
        /// Resolves a content reference to a local file URI. It returns null when the content
        /// cannot be fetched.
        /// </summary>
        [RpcMethod]
        public Uri GetContent(ExecuteContext context, ContentRef contentRef, bool executable)
        {
            EnvironmentContextToken token = EnvironmentContextToken.Get(context);
            using (new EnvironmentScope(token))
            {
                Content content = token.Zone.Contents.Get(token, contentRef);
                if (content.EnsureFetched(context, true))
                {
                    if (executable)
                    {
                        // Runs on every successful call with executable set, not just on the first
                        // download.
                        new FileInfo(content.FilePath).MakeExecutable();
                    }
                    return new Uri(content.FilePath);
                }
                return null;
            }
        }

        [RpcMethod]
        public string GetTempFile(string extension = null)
        {
            string tempPath = Configuration.TempPath;
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }
            UserSessionContext userSessionContext = EnvironmentContextToken.Current?.UserSession?.GetSessionContext();
            // A per-session subdirectory, named after the numeric session ID, is used only when
            // the session has a nonzero ID and a user ID. Otherwise the path stays in the shared
            // temp root.
            if (userSessionContext != null && userSessionContext.ID != 0 && !string.IsNullOrEmpty(userSessionContext.UserID))
            {
                tempPath = Path.Combine(tempPath, userSessionContext.ID.ToString());
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                // Permissions are reapplied to the session directory on every call, not just when
                // it is created.
                new DirectoryInfo(tempPath).Secure(FileSystemPermissions.ReadWrite, FileSystemPermissions.ReadWrite, FileSystemPermissions.None, userSessionContext);
            }
            return Path.Combine(tempPath, (extension != null) ? Path.ChangeExtension(Path.GetRandomFileName(), extension) : Path.GetRandomFileName());
        }

        [RpcMethod]
        public PingResult Ping(bool force = false)
        {
            // Always pings the primary zone, regardless of the caller's context.
            Zone zone = Zones.Primary;
            if (zone == null)
            {
                return PingResult.Unavailable;
            }
            return zone.Ping(force);
        }

        [RpcMethod]
        public string AgentPing(string echo)
        {
            return echo;
        }

        [RpcMethod]
        public bool IsOfflineSupported()
        {
            if (!Configuration.Zone.Cache.Offline)
            {
                return false;
            }
            if (!Agent.IsOfflineUIAvailable)
            {
                return false;
            }
            EnvironmentContextToken current = EnvironmentContextToken.Current;
            Zone zone = current?.Zone ?? Zones.Primary;
            if (zone == null || !zone.IsAgentZone)
            {
                return false;
            }
            if (current?.UserSession == null)
            {
                return false;
            }
            // Here current is non-null because of the check above. Without a workspace in the
            // context, the workspace is looked up as System by the session's user name.
            Workspace workspace = current?.Workspace ?? zone.Workspaces.GetByUserName(EnvironmentContextToken.System, current.UserSession.Name, CacheBehavior.Default, CacheAccess.Read);
            return workspace != null && workspace.Persistent;
        }

        [RpcMethod]
        public bool Refresh(ZoneRefreshType type = ZoneRefreshType.FullRefresh, TriggerEvent trigger = TriggerEvent.Refresh, bool wait = false)
        {
            EnvironmentContextToken current = EnvironmentContextToken.Current;
            Zone zone = current?.Zone ?? Zones.Primary;
            if (zone == null)
            {
                return false;
            }
            zone.Refresh(current, type, trigger, wait, false);
            return true;
        }

        [RpcMethod]
        public string ProcessEncodedZoneData()
        {
            string result = null;
            try
            {
                string zoneDataPath = Path.Combine(Configuration.DataPath, ".zone");
                if (File.Exists(zoneDataPath))
                {
                    try
                    {
                        string value = File.ReadAllText(zoneDataPath, Encoding.UTF8).Trim();
                        result = Encoding.UTF8.GetString(Base32Encoding.ToBytes(value));
                    }
                    catch (Exception ex)
                    {
                        LogManager.Write(LogLevel.Error, "Failed to read or process zone data file.", ex);
                    }
                    // The file is deleted even when decoding failed, so its data is consumed at
                    // most once.
                    try
                    {
                        File.Delete(zoneDataPath);
                    }
                    catch (Exception ex2)
                    {
                        LogManager.Write(LogLevel.Error, "Failed to delete zone data file.", ex2);
                    }
                    LogManager.Write(LogLevel.Debug, "Using zone data passed by command line: " + result);
                }
            }
            catch (Exception ex3)
            {
                LogManager.Write(LogLevel.Error, "Failed to process zone data file.", ex3);
            }
            return result;
        }

        [RpcMethod]
        public bool TryInitializeEmptyZone(string zone)
        {
            return Configuration.Agent.TryInitZone(zone);
        }

        [RpcMethod]
        public bool SetPromptZoneSetting(PromptZoneSetting setting)
        {
            // Writes the setting under "promptZone" in the device configuration. The method
            // reports true unconditionally.
            Configuration.Patch(ConfigurationType.Device, delegate (Dictionary<string, object> el)
            {
                el["promptZone"] = setting;
            });
            return true;
        }

        [RpcMethod]
        public string GetWebLink(EnvironmentContext context, string url)
        {
            // Returns null when no token exists for the context.
            return EnvironmentContextToken.Get(context, false)?.Zone.ServerPool.GetWebLink(url);
        }
    }
}
