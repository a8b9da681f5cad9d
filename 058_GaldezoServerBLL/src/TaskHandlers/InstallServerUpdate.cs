/*
 * Installs a system update on one server and then chains a new task of this type for the next
 * server in the list, so a list of servers is updated one task at a time. For a satellite server
 * the remote calls stage, prepare and install the update and then poll until the server answers
 * again. For the local server the update package is unpacked under the data path and its
 * executable is run in several modes; maintenance mode can be switched on around it. Each path
 * ends in Complete or ChainInstallServerUpdate, which record the result and spawn the follow-on
 * task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Server.BLL;
using Galdezo.Server.Config;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL.TaskHandlers
{
    public class InstallServerUpdate : Task
    {
        /// <summary>
        /// The settings are read before any input is parsed, and leaveOpen depends on them.
        /// </summary>
        public InstallServerUpdate(Galdezo.Server.DAL.Task data)
            : base(data)
        {
            var settings = this.Settings;

            // leaveOpen starts true only for a task with no recorded progress whose settings have
            // no non-null value under the looked-up key. ChainInstallServerUpdate clears it right
            // before Completed.
            leaveOpen = data.Progress == 0 && (settings == null || !settings.TryGetValue("", out var wh) || wh == null);
        }



        /// <summary>
        /// Only the listed fields are serialized. servers holds the targets still to be handled
        /// after this one. serverId is null when the target is the primary (local) server.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class Input
        {
            public Guid update;
            public bool maintenance;
            public int wait;
            public Guid? serverId;
            public bool acceptEula = false;
            /// <summary>
            /// action is compared by numeric order with &gt;=, so each higher level also runs the
            /// steps of every lower one.
            /// </summary>
            public SystemUpdateAction action = SystemUpdateAction.Install;
            public Guid[] servers = new Guid[0];
        }

        protected static bool Maintenance { get => true; }

        /// <summary>
        /// Shared finish for the paths that did work. It sets progress to 90 and, when maintenance
        /// was requested, turns maintenance off again on the Database.ServerID record, which the
        /// local path turned on at progress 15.
        /// </summary>
        private void Complete(Zone zone, Input input, SystemUpdate update)
        {
            Update(90);

            if (input.maintenance)
            {
                // The zone's server collection is used when the task belongs to a zone; otherwise
                // the system-wide one is used.
                var server = (zone?.Servers ?? Database.System.Servers).Get(Database.ServerID, Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.Default);
                server.Maintenance = false;
                server.Commit();
            }

            ChainInstallServerUpdate(zone, input, update);
        }
        /// <summary>
        /// Ends this task and, if servers remain, first starts the task for the next one with the
        /// same options. The completion result carries the new task's ID, or null when the list is
        /// exhausted.
        /// </summary>
        private void ChainInstallServerUpdate(Zone zone, Input input, SystemUpdate update) 
        {
            Task task = null;
            if (input.servers.Length > 0)
            {
                // There is a five-second pause before the next server's task is created.
                Thread.Sleep(5000);
                task = InstallServerUpdate.Spawn(EnvironmentContext.System, zone, update, input.servers, input.maintenance, input.wait, input.acceptEula, input.action);
            }

            leaveOpen = false;
            Completed(new Dictionary<string, object>
            {
                { "", task?.ID },
            });
        }

        /// <summary>
        /// Takes servers[0] as the target and passes the rest along. For example, [A, B, C] creates
        /// a task for A with remaining [B, C], and A's task later spawns B with [C]. An empty array
        /// fails at servers[0].
        /// </summary>
        internal static new InstallServerUpdate Spawn(EnvironmentContext context, Zone zone, SystemUpdate update, Guid[] servers, bool maintenance, int wait, bool acceptEula, SystemUpdateAction action)
        {
            var server = (zone?.Servers ?? Database.System.Servers).Get(context, servers[0], Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.Read);
            var remaining = new Guid[servers.Length - 1];
            for (var i = 0; i < remaining.Length; ++i)
            {
                remaining[i] = servers[i + 1];
            }

            // For a primary server both serverId and the task's server argument are null. That
            // sends Execute down the local-install path instead of the satellite path.
            var primary = server is ServerPrimary;
            return (zone?.Tasks ?? Database.System.Tasks).Create<InstallServerUpdate>(context, string.Format("", server.Name), new Input { maintenance = maintenance, update = update.ID, servers = remaining, wait = wait, serverId = primary ? (Guid?)null : server.ID, acceptEula = acceptEula, action = action }, primary ? (Guid?)null : server.ID);
        }

        /// <summary>
        /// Static, so it is shared by every instance: at most one update install runs at a time in
        /// this process.
        /// </summary>
        private static readonly object syncInstallServerUpdate = new object();

        protected override void Execute()
        {
            // The zone is null for tasks without a zone parent. The lookups below then fall back
            // to the system-wide collections.
            var input = JsonSerializer.FromString<Input>(data.Settings);
            var zone = this.Parent as Zone;
            var update = Database.System.SystemUpdates.Get(input.update, Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.Read);
            if (update == null)
            {
                // The task cannot run without the update record, so a missing record fails the
                // task before the lock is taken.
                throw new global::System.SystemException(string.Format("", input.update));
            }
            lock (syncInstallServerUpdate)
            {
                if (input.serverId != null)
                {
                    // The cache is bypassed so the version comparison sees the satellite's current
                    // version rather than a cached one.
                    var server = (zone?.Servers ?? Database.System.Servers).Get(input.serverId.Value, Galdezo.Cache.CacheBehavior.Bypass, Galdezo.Cache.CacheAccess.Read) as ServerSatellite;
                    if (server == null || server.Version >= update.Version)
                    {
                        // A missing satellite, or one already at or above the update's version, is
                        // skipped without touching maintenance, and the chain moves on.
                        ChainInstallServerUpdate(zone, input, update);
                        return;
                    }
                    Update(20);

                    if (input.action >= SystemUpdateAction.Stage)
                    {
                        server.SystemUpdate_Stage(update);
                        Update(50);

                        if (input.action >= SystemUpdateAction.Validate)
                        {
                            server.SystemUpdate_Prepare(update);
                            Update(60);

                            if (input.action >= SystemUpdateAction.Install)
                            {
                                server.SystemUpdate_Install(update);
                                Update(70);
                                Thread.Sleep(3000);
                                Update(80);
                                // After install, the satellite is given 3 seconds and then up to
                                // 10 connection tests, 2 seconds apart. The first success stops
                                // the loop. The tenth failure is rethrown and fails the task.
                                for (var i = 0; i < 10; ++i)
                                {
                                    Thread.Sleep(2000);
                                    try
                                    {
                                        server.ConnectionTest();
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                        if (i >= 9)
                                        {
                                            throw;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    Complete(zone, input, update);
                    return;
                }

                // A task that has already recorded progress goes straight to Complete instead of
                // repeating the download and run steps. This covers a later run after the final
                // launch below has been left running.
                if (Progress > 0)
                {
                    Complete(zone, input, update);
                    return;
                }
                if (Database.ServerVersion >= update.Version)
                {
                    ChainInstallServerUpdate(zone, input, update);
                    return;
                }

                Update(10);

                // configurationPath is handed to the update executable on every run. The extracted
                // files and the temporary zip are both keyed by the update ID.
                var configurationPath = Path.Combine(Configuration.BasePath, "Configuration.xml");

                var updatePath = Path.Combine(Configuration.DataPath, "Updates", update.ID.ToString());
                var downloadPath = Path.Combine(Configuration.DataPath, "Updates", update.ID.ToString() + ".zip");
                if ((int)input.action >= (int)SystemUpdateAction.Stage)
                {
                    // Any leftover extraction for this update is removed first, so the new files
                    // are not mixed with files from an earlier attempt.
                    if (Directory.Exists(updatePath))
                    {
                        Directory.Delete(updatePath, recursive: true);
                    }

                    Directory.CreateDirectory(updatePath);

                    var content = update.Content;
                    bool success = false;

                    Update(11);

                    // Content stored with the update record is used first. The URL is tried only
                    // when no stored content exists.
                    if (!success && content != null)
                    {
                        using (var source = update.Content.Open())
                        {
                            using (var destination = File.Open(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                source.CopyTo(destination);
                            }
                        }
                        success = true;
                    }

                    if (!success && !string.IsNullOrEmpty(update.Url))
                    {
                        using (var client = new WebClient())
                        {
                            using (var sha256 = SHA256.Create())
                            {
                                using (var source = client.OpenRead(update.Url))
                                {
                                    // The download passes through a CryptoStream, so the SHA-256
                                    // is computed while the file is written. sha256.Hash is
                                    // complete only after the streams are disposed, which is why
                                    // it is checked outside them.
                                    using (var cryptoSource = new CryptoStream(source, sha256, CryptoStreamMode.Read))
                                    {
                                        using (var destination = File.Open(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                        {
                                            cryptoSource.CopyTo(destination);
                                        }
                                    }
                                }

                                // A null expected hash skips the check. A mismatch throws after
                                // the zip is written, and the zip file is left on disk.
                                if (update.Hash != null && !sha256.Hash.FastEquals(update.Hash))
                                {
                                    throw new global::System.SystemException("");
                                }
                            }
                        }
                        success = true;
                    }

                    Update(13);

                    // This fails when neither stored content nor a URL was available.
                    if (!success || !File.Exists(downloadPath))
                    {
                        throw new global::System.SystemException("");
                    }

                    try
                    {
                        // Extraction errors are replaced by a plain SystemException. The finally
                        // block deletes the zip whether extraction succeeded or not.
                        ZipFile.ExtractToDirectory(downloadPath, updatePath);
                    }
                    catch (Exception)
                    {
                        throw new global::System.SystemException("");
                    }
                    finally
                    {
                        File.Delete(downloadPath);
                    }



                    var processFile = Path.Combine(updatePath, "Galdezo.Server.exe");
                    var processStyle = ProcessWindowStyle.Hidden;

                    // The update package must contain the server executable at its root. It is run
                    // from the extracted directory for all later steps.
                    if (!File.Exists(processFile))
                    {
                        throw new global::System.SystemException("");
                    }

                    if (input.maintenance)
                    {
                        Update(15);
                        var server = Database.System.Servers.Get(Database.ServerID, Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.Default);
                        server.Maintenance = true;
                        server.Commit();

                        // The wait is in seconds and capped at 900. For example, wait 30 gives a
                        // 30000 ms sleep, and wait 1200 is cut to 900 seconds. Zero or negative
                        // values skip the wait.
                        if (input.wait > 0)
                        {
                            Update(16);
                            Thread.Sleep((input.wait <= 900 ? input.wait : 900) * 1000);
                        }
                    }

                    Update(17);

                    // Three redirected runs of the new executable follow, with -s, -u and -e, each
                    // passed this task's ID. Any run that exits non-zero stops the sequence.
                    if ((int)input.action >= (int)SystemUpdateAction.Validate)
                    {
                        var processStartInfo = new ProcessStartInfo
                        {
                            FileName = processFile,
                            Arguments = "" + configurationPath + "\" -s " + this.ID.ToString() + "",
                            WorkingDirectory = updatePath,
                            UseShellExecute = false,
                            RedirectStandardInput = true,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true,
                            WindowStyle = processStyle
                        };
                        try
                        {
                            using (var process = Process.Start(processStartInfo))
                            {
                                // Both redirected streams are drained at the same time before
                                // WaitForExit. This keeps the child from blocking on a full output
                                // pipe while the parent waits for it to exit.
                                global::System.Threading.Tasks.Task.WaitAll(new global::System.Threading.Tasks.Task[] { process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync() });

                                process.WaitForExit();

                                var exitCode = process.ExitCode;

                                // Exit code 2 marks the task state as Continue. The check below
                                // then still throws, because 2 is non-zero.
                                if (exitCode == 2)
                                {
                                    data.State = (byte)TaskState.Continue;
                                }
                                if (exitCode != 0)
                                {
                                    throw new global::System.SystemException(string.Format("", exitCode));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        Update(18);
                        processStartInfo = new ProcessStartInfo
                        {
                            FileName = processFile,
                            Arguments = "" + configurationPath + "\" -u " + this.ID.ToString() + "",
                            WorkingDirectory = updatePath,
                            UseShellExecute = false,
                            RedirectStandardInput = true,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true,
                            WindowStyle = processStyle
                        };
                        try
                        {
                            using (var process = Process.Start(processStartInfo))
                            {
                                global::System.Threading.Tasks.Task.WaitAll(new global::System.Threading.Tasks.Task[] { process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync() });

                                process.WaitForExit();

                                var exitCode = process.ExitCode;

                                if (exitCode == 2)
                                {
                                    data.State = (byte)TaskState.Continue;
                                }
                                if (exitCode != 0)
                                {
                                    throw new global::System.SystemException(string.Format("", exitCode));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        Update(19);

                        // The -e run adds -r only for ForceInstall and higher actions.
                        if ((int)input.action >= (int)SystemUpdateAction.Install)
                        {
                            processStartInfo = new ProcessStartInfo
                            {
                                FileName = processFile,
                                Arguments = "" + configurationPath + "\" -e " + this.ID.ToString() + "" + ((int)input.action >= (int)SystemUpdateAction.ForceInstall ? " -r" : ""),
                                WorkingDirectory = updatePath,
                                UseShellExecute = false,
                                RedirectStandardInput = true,
                                RedirectStandardError = true,
                                RedirectStandardOutput = true,
                                WindowStyle = processStyle
                            };
                            try
                            {
                                using (var process = Process.Start(processStartInfo))
                                {
                                    global::System.Threading.Tasks.Task.WaitAll(new global::System.Threading.Tasks.Task[] { process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync() });

                                    process.WaitForExit();

                                    var exitCode = process.ExitCode;

                                    if (exitCode == 2)
                                    {
                                        data.State = (byte)TaskState.Continue;
                                    }
                                    if (exitCode != 0)
                                    {
                                        throw new global::System.SystemException(string.Format("", exitCode));
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                            Update(40);

                            // The final launch is not redirected and is not awaited to the end.
                            // ForceInstall and higher add -s, and the EULA version is appended
                            // only when acceptance was requested and the update names one.
                            var arguments = string.Format("" + ((int)input.action >= (int)SystemUpdateAction.ForceInstall ? " -s" : ""), configurationPath, this.ID.ToString());

                            if (input.acceptEula && !String.IsNullOrWhiteSpace(update.EulaVersion))
                            {
                                arguments = string.Format("", arguments, update.EulaVersion);
                            }

                            processStartInfo = new ProcessStartInfo
                            {
                                FileName = processFile,
                                Arguments = arguments,
                                WorkingDirectory = updatePath,
                                UseShellExecute = false,
                                WindowStyle = processStyle
                            };
                            int? lastExitCode = null;
                            using (var process = Process.Start(processStartInfo))
                            {
                                // Only an exit within 5 seconds is checked. If the process is
                                // still running, Execute returns here without calling Complete,
                                // and the Progress > 0 branch handles a later run of this task.
                                if (process.WaitForExit(5000))
                                {
                                    lastExitCode = process.ExitCode;
                                }
                            }
                            if (lastExitCode != null)
                            {
                                if (lastExitCode == 2)
                                {
                                    data.State = (byte)TaskState.Continue;
                                }
                                if (lastExitCode.Value != 0)
                                {
                                    throw new global::System.SystemException(string.Format("", lastExitCode.Value));
                                }
                            }
                        }
                        else
                        {
                            // Validate-level action: stop after the three checking runs.
                            Complete(zone, input, update);
                            return;
                        }
                    }
                    else
                    {
                        // Stage-level action: stop after unpacking and the maintenance wait.
                        // Complete turns maintenance back off.
                        Complete(zone, input, update);
                        return;
                    }
                }
                else
                {
                    // Below Stage nothing is downloaded, and the task only records completion.
                    Complete(zone, input, update);
                    return;
                }
            }
        }
    }
}
