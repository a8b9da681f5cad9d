using System;
using System.Collections.Generic;
using System.Diagnostics;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;

namespace Galdezo.Agent.Shell
{
    /// <summary>
    /// How a shell program talks to the user: windows, a console of its own, or plain output for scripts.
    /// </summary>
    public enum InteractionMode
    {
        UI,
        Console,
        Api
    }

    /// <summary>
    /// The shell programs' connection to the agent: calls the agent's shell service (<see cref="IShell"/>)
    /// over its JSON RPC web socket and serves the agent's calls back (<see cref="IShellClient"/>).
    /// </summary>
    public static class Shell
    {
        private static readonly Uri AgentUri = new Uri("ws://localhost:180");
        private static readonly object sync = new object();
        private static RpcWebSocketClient client;

        public static InteractionMode InteractionMode { get; set; } = InteractionMode.UI;

        /// <summary>
        /// Whether a call connects again when the connection was lost.
        /// </summary>
        public static bool Reconnect { get; set; } = true;

        public static void Connect(int timeout)
        {
            lock (sync)
            {
                if (client?.State == RpcConnectionState.Connected)
                {
                    return;
                }
                client = new RpcWebSocketClient(AgentUri, new ShellClientService(), new RpcClientOptions
                {
                    Exceptions = { [-20000] = typeof(AgentException) },
                });
                client.Connect(timeout);
            }
        }

        public static void Disconnect()
        {
            lock (sync)
            {
                client?.Disconnect();
                client = null;
            }
        }

        private static T Request<T>(string method, Dictionary<string, object> parameters = null)
        {
            RpcWebSocketClient current = client;
            if (current?.State != RpcConnectionState.Connected)
            {
                if (current == null || !Reconnect)
                {
                    throw new InvalidOperationException("Not connected to the agent.");
                }
                Connect(-1);
                current = client;
            }
            return current.Request<T>(method, -1, parameters ?? new Dictionary<string, object>());
        }

        private static Dictionary<string, object> ActionParameters(string id, bool notify, Dictionary<string, string> args, ExecuteContextStage? contextStage, string shortcutId = null)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                ["id"] = id,
                ["wait"] = notify,
                ["variables"] = args,
                ["overrideStage"] = contextStage,
            };
            if (shortcutId != null)
            {
                parameters["shortcutId"] = shortcutId;
            }
            return parameters;
        }

        public static void SetActiveWindowHandle(ulong handle) => Request<object>("SetActiveWindowHandle", new Dictionary<string, object> { ["handle"] = handle });

        public static TaskProgress Refresh(bool notify = false) => Request<TaskProgress>("Refresh", new Dictionary<string, object> { ["wait"] = notify });

        public static Guid? DeviceId(bool notify = false) => Request<Guid?>("DeviceId", new Dictionary<string, object> { ["wait"] = notify });

        public static TaskProgress Trigger(string @event, bool notify = false) => Request<TaskProgress>("Trigger", new Dictionary<string, object> { ["event"] = @event, ["wait"] = notify });

        public static TaskProgress Distribute(string id, bool notify = false, Dictionary<string, string> args = null, ExecuteContextStage? contextStage = null) => Request<TaskProgress>("Distribute", ActionParameters(id, notify, args, contextStage));

        public static TaskProgress Install(string id, bool notify = false, Dictionary<string, string> args = null, ExecuteContextStage? contextStage = null) => Request<TaskProgress>("Install", ActionParameters(id, notify, args, contextStage));

        public static TaskProgress Launch(string id, bool notify = false, Dictionary<string, string> args = null, ExecuteContextStage? contextStage = null, string shortcutId = null) => Request<TaskProgress>("Launch", ActionParameters(id, notify, args, contextStage, shortcutId));

        public static TaskProgress Repair(string id, bool notify = false, Dictionary<string, string> args = null, ExecuteContextStage? contextStage = null, string shortcutId = null) => Request<TaskProgress>("Repair", ActionParameters(id, notify, args, contextStage, shortcutId));

        public static TaskProgress Uninstall(string id, bool notify = false, Dictionary<string, string> args = null, ExecuteContextStage? contextStage = null) => Request<TaskProgress>("Uninstall", ActionParameters(id, notify, args, contextStage));

        public static ShellDeploymentInfo GetDeploymentInfo() => Request<ShellDeploymentInfo>("GetDeploymentInfo");

        public static TaskProgress StartDeployment(Guid id, bool notify = false, bool resume = false, Dictionary<string, string> args = null) => Request<TaskProgress>("StartDeployment", new Dictionary<string, object> { ["id"] = id, ["wait"] = notify, ["resume"] = resume, ["variables"] = args });

        public static TaskProgress GetTaskProgress(Guid id) => Request<TaskProgress>("GetTaskProgress", new Dictionary<string, object> { ["id"] = id });

        public static bool ToggleLauncher(bool show = true, bool startup = false) => Request<bool>("ToggleLauncher", new Dictionary<string, object> { ["show"] = show, ["startup"] = startup });

        public static TaskProgress UploadContent(string path) => Request<TaskProgress>("UploadContent", new Dictionary<string, object> { ["path"] = path });

        /// <summary>
        /// What the agent asks of the shell: starting the user host in the user's session where the agent can't.
        /// </summary>
        private sealed class ShellClientService : RpcService, IShellClient
        {
            [RpcMethod(Name = "shell/hostuser/start")]
            public bool StartUserHost(OperatingMode mode)
            {
                ProcessStartInfo start = new ProcessStartInfo(Configuration.UserHostPath!);
                if (mode != OperatingMode.Normal)
                {
                    start.ArgumentList.Add("-operatingMode=" + mode);
                }
                return Process.Start(start) != null;
            }
        }
    }
}
