using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Galdezo.Agent.Config.Configuration;
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shell;
using Galdezo.Common;
using Galdezo.WebWindow;
using Galdezo.ShellAPI.Win.Interop;

class ShellRunner
{
	static Dictionary<string, string> arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	static List<string> arguments_nameless = new List<string>();

	[STAThread]
	static int Main()
	{
		int exitcode;
		try
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				WebWindow.SetAppUsageMode(UsageMode.Background);
			}

			arguments = CmdLine.ParseArguments(false);
			arguments_nameless = Environment.GetCommandLineArgs().Skip(1).Where(o => !o.StartsWith("-")).ToList();
			if (arguments.ContainsKey("cl"))
			{
				Shell.InteractionMode = InteractionMode.Console;
			}
			else if (arguments.ContainsKey("api"))
			{
				Shell.InteractionMode = InteractionMode.Api;
			}

			if (arguments.ContainsKey("devtools"))
			{
				WebWindow.DevToolsEnabled = true;
			}

			if (!arguments.ContainsKey("raw") && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				ConsoleMode.Enable("VT100");
			}

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && Shell.InteractionMode == InteractionMode.Api)
			{
				NativeMethods.AttachConsole(-1);
			}

			if (Shell.InteractionMode == InteractionMode.UI)
			{
				WebWindow window = new WebWindow("Galdezo", onWindowCreating: null, autoClose: true, autoReload: true);
				MainForm.Form = window;
				window.Activate(ActivationMode.Hidden);
				var execution = Task.Run(() => _Execute());
				window.WaitForExit();
				execution.Wait();
				if (execution.Exception != null) exitcode = 1; else exitcode = execution.Result;
			}
			else
			{
				exitcode = _Execute();
			}

			Shell.Disconnect();
			return exitcode;
		}
		catch (Exception err)
		{
			ShowError(err);
			return 1;
		}
	}

	static bool TryGetArgument(string key1, string? key2, out string out_value)
	{
		if (key2 == null)
		{
			key2 = key1;
		}
		else if (key1 == null)
		{
			key1 = key2;
		}

		bool found;
		if (found = arguments.ContainsKey(key2))
		{
			out_value = arguments[key2];
		}
		else
		{
			if (arguments_nameless.Count >= 1 && arguments_nameless[0] == key1 && (arguments_nameless.Count == 1 || arguments_nameless[1] == key2))
			{
				found = true;
				out_value = arguments_nameless.Count > 2 ? arguments_nameless[2] : null;
			}
			else
			{
				out_value = null;
			}
		}

		return found;
	}

	static string ArgumentOrigin()
	{
		string origin = null;
		if (arguments.ContainsKey("origin"))
		{
			origin = arguments["origin"];
		}
		else if (arguments_nameless.Count >= 4)
		{
			origin = arguments_nameless[3];
		}

		return origin;
	}

	static int _Execute()
	{
		const string PROCESS_CONFIGURATION = "configuration";

		try
		{
			TaskProgress progress = null;
			bool commandline = false;
			bool autoclose = arguments.ContainsKey("autoclose");
			bool raw = arguments.ContainsKey("raw");
			bool raw_mode = autoclose && raw ? true : false;
			ExecuteContextStage? contextStage = null;
			string resume_arg = null;

			string arg;
			if (TryGetArgument("configuration", null, out arg))
			{
				_PrintConfigMode();
				return 0;
			}

			_SystemConnect(arguments.ContainsKey("start"));

			if (TryGetArgument("context-stage", null, out arg))
			{
				if (Enum.TryParse<ExecuteContextStage>(arg, true, out var stage))
				{
					contextStage = stage;
				}
				else
				{
					throw new Exception("Unknown ExecuteContextStage... Possible values: ElevatedAdministrator, ElevatedUser, User.");
				}
			}

			if (TryGetArgument("resume", null, out arg) && !string.IsNullOrEmpty(arg))
			{
				resume_arg = arg;
			}

			if (TryGetArgument("refresh", null, out arg))
			{
				LogMessage("Refreshing agent...");
				progress = Shell.Refresh(notify: raw_mode);
			}
			else if (TryGetArgument("execute", null, out arg))
			{
				LogMessage("Executing trigger...");
				progress = Shell.Trigger(arg, notify: raw_mode);
			}
			else if (TryGetArgument("trigger-event", "distribute", out arg))
			{
				LogMessage("Request distributing deployment...");
				string origin = ArgumentOrigin();
				progress = Shell.Distribute(arg, notify: raw_mode, args: new Dictionary<string, string>() { { PROCESS_CONFIGURATION, origin } }, contextStage: contextStage);
			}
			else if (TryGetArgument("trigger-event", "install", out arg))
			{
				LogMessage("Request installing deployment...");
				string origin = ArgumentOrigin();
				progress = Shell.Install(arg, notify: raw_mode, args: new Dictionary<string, string>() { { PROCESS_CONFIGURATION, origin } }, contextStage: contextStage);
			}
			else if (TryGetArgument("trigger-event", "launch", out arg))
			{
				LogMessage("Request launching deployment...");
				string origin = ArgumentOrigin();
				commandline = true;
				progress = Shell.Launch(arg, raw_mode, new Dictionary<string, string>() { { PROCESS_CONFIGURATION, origin } }, contextStage, resume_arg);
			}
			else if (TryGetArgument("trigger-event", "repair", out arg))
			{
				LogMessage("Request repairing deployment...");
				string origin = ArgumentOrigin();
				progress = Shell.Repair(arg, raw_mode, new Dictionary<string, string>() { { PROCESS_CONFIGURATION, origin } }, contextStage, resume_arg);
			}
			else if (TryGetArgument("trigger-event", "uninstall", out arg))
			{
				LogMessage("Request uninstalling deployment...");
				string origin = ArgumentOrigin();
				progress = Shell.Uninstall(arg, notify: raw_mode, args: new Dictionary<string, string>() { { PROCESS_CONFIGURATION, origin } }, contextStage: contextStage);
			}
			else if (TryGetArgument("start", "configuration", out _) || TryGetArgument("start", null, out _))
			{
				string origin = ArgumentOrigin();

				LogMessage("Starting zone...");
				Shell.Refresh(true);
				ShellDeploymentInfo deploymentInfo = Shell.GetDeploymentInfo();
				if (deploymentInfo == null || deploymentInfo.DeploymentMode == DeploymentMode.Disabled)
				{
					throw new Exception("Application is running offline");
				}

				var resume = deploymentInfo.Configuration.Resume;
				bool resuming = resume != null;
				if (resume == null)
				{
					if (Shell.InteractionMode == InteractionMode.UI)
					{
						resume = DeploymentWindow.ShowAndWaitForResult(deploymentInfo, true);
					}
					else
					{
						ConfigDeploymentZone configuration = deploymentInfo.Configuration;
						if (!configuration.AutoStart.Enabled)
						{
							throw new Exception("Auto start is disabled");
						}

						Deployment deployment = null;
						if (!string.IsNullOrWhiteSpace(configuration.AutoStart.Deployment))
						{
							// Value contains an deployment ID
							if (Guid.TryParse(configuration.AutoStart.Deployment, out Guid depl_id))
							{
								foreach (Deployment depl in deploymentInfo.Deployments)
								{
									if (depl.ID == depl_id)
									{
										deployment = depl;
										break;
									}
								}
							}
							else
							{
								foreach (Deployment depl in deploymentInfo.Deployments)
								{
									if (string.Equals(depl.Name, configuration.AutoStart.Deployment, StringComparison.OrdinalIgnoreCase))
									{
										deployment = depl;
										break;
									}
								}
							}
						}
						else
						{
							// Start first enabled deployment
							foreach (Deployment depl in deploymentInfo.Deployments)
							{
								if (depl.Enabled)
								{
									deployment = depl;
									break;
								}
							}
						}

						if (deployment == null)
						{
							throw new Exception("Missing autostart deployment or no deployment available");
						}
						else if (!deployment.Enabled)
						{
							throw new Exception($"Autostart deployment is disabled {deployment.Name} ({deployment.ID})");
						}

						resume = deployment.ID;
						LogMessage($"Auto starting {deployment.Name} ({deployment.ID})...");

						// Startup timer
						if (configuration.AutoStart.Timer > 0)
						{
							LogMessage($"Wait {configuration.AutoStart.Timer} seconds to start...");
							Thread.Sleep(configuration.AutoStart.Timer * 1000);
						}
					}
				}

				if (resume != null)
				{
					LogMessage($"{(resuming ? "Resuming" : "Starting")} {resume}...");
					progress = Shell.StartDeployment(resume.Value, false, resuming, new Dictionary<string, string>() { { PROCESS_CONFIGURATION, origin } });
				}
			}
			else if (TryGetArgument("start", "resume", out arg) || TryGetArgument("resume", null, out arg))
			{
				string origin = ArgumentOrigin();

				LogMessage("Resume zone...");
				Shell.Refresh(true);
				ShellDeploymentInfo deploymentInfo = Shell.GetDeploymentInfo();
				if (deploymentInfo == null || deploymentInfo.DeploymentMode == DeploymentMode.Disabled)
				{
					throw new Exception("Application is running offline");
				}

				Deployment deployment = null;
				if (string.IsNullOrWhiteSpace(arg))
				{
					// take the default setting.
					arg = deploymentInfo.Configuration.AutoStart.Deployment;
				}

				if (string.IsNullOrWhiteSpace(arg))
				{
					throw new Exception("Deployment is required for 'resume' mode");
				}
				else
				{
					// Value contains an deployment ID
					if (Guid.TryParse(arg, out Guid depl_id))
					{
						foreach (Deployment depl in deploymentInfo.Deployments)
						{
							if (depl.ID == depl_id)
							{
								deployment = depl;
								break;
							}
						}
					}
					else
					{
						foreach (Deployment depl in deploymentInfo.Deployments)
						{
							if (string.Equals(depl.Name, arg, StringComparison.OrdinalIgnoreCase))
							{
								deployment = depl;
								break;
							}
						}
					}
				}

				if (deployment == null)
				{
					throw new Exception("Deployment not found");
				}
				else if (!deployment.Enabled)
				{
					throw new Exception($"Autostart deployment is disabled {deployment.Name} ({deployment.ID})");
				}

				LogMessage($"Resuming {deployment.Name} ({deployment.ID})...");
				progress = Shell.StartDeployment(deployment.ID, false, false, new Dictionary<string, string>() { { PROCESS_CONFIGURATION, origin } });
			}
			else if (TryGetArgument("list", "deployments", out _) || TryGetArgument("list", null, out _))
			{
				Shell.Refresh(true);
				ShellDeploymentInfo deploymentInfo = Shell.GetDeploymentInfo();
				if (deploymentInfo == null || deploymentInfo.DeploymentMode == DeploymentMode.Disabled)
				{
					throw new Exception("Application is running offline");
				}

				StringBuilder text = new StringBuilder();
				text.AppendLine("List of enabled deployments");
				bool filled = false;
				foreach (Deployment depl in deploymentInfo.Deployments)
				{
					if (depl.Enabled)
					{
						text.AppendLine($"{depl.ID}\t{depl.Name}");
						filled = true;
					}
				}

				if (!filled)
				{
					text.AppendLine("No enabled deployments");
				}

				ShowDialog(text.ToString(), "List Of Enabled Deployments", DialogPrompt.PromptIcon.Info);
				return 0;
			}
			else if (TryGetArgument("upload", "content", out arg))
			{
				progress = Shell.UploadContent(arg);
				if (autoclose)
				{
					while (progress != null && progress.State != TaskProgressState.Failed && progress.State != TaskProgressState.Suspended && progress.State != TaskProgressState.Success)
					{
						Thread.Sleep(250);
						progress = Shell.GetTaskProgress(progress.ID);
					}
					if (((Dictionary<string, object>)progress.Result)?.TryGetValue("url", out object val) == true && val != null)
					{
						LogMessage(val.ToString());
					}
					return 0;
				}
			}
			else if (TryGetArgument("device-id", "print", out _))
			{
				Guid? deviceId = Shell.DeviceId(notify: autoclose);
				if (deviceId != null)
				{
					LogMessage(deviceId.Value.ToString());
				}
				else
				{
					Environment.Exit(1);
				}
				return 0;
			}
			else
			{
				ShowDialog($"Incorrect startup parameters found for the Agent application\n{Environment.ProcessPath ?? "unknown"}\n\nDisplaying information of all available startup arguments.", "Startup Arguments", DialogPrompt.PromptIcon.Error);
				return 1;
			}

			if (progress != null)
			{
				if (!raw)
				{
					if (Shell.InteractionMode == InteractionMode.UI)
					{
						if (ProgressDialog.AwaitProgress(progress, false, commandline ? 500 : 0).State == TaskProgressState.Failed)
						{
							return 1;
						}
					}
					else if (Shell.InteractionMode == InteractionMode.Api)
					{
						string output = null;

						string _output = $"{progress.State} {progress.Progress}% {progress.Name}{(string.IsNullOrEmpty(progress.Action) ? "" : $"\t{progress.Action}")}";
						output = _output;
						LogMessage(_output);

						while (progress.State != TaskProgressState.Failed && progress.State != TaskProgressState.Suspended && progress.State != TaskProgressState.Success)
						{
							Thread.Sleep(250);

							progress = Shell.GetTaskProgress(progress.ID);
							if (progress == null)
							{
								break;
							}

							_output = $"{progress.State} {progress.Progress}% {progress.Name}{(string.IsNullOrEmpty(progress.Action) ? "" : $"\t{progress.Action}")}";

							if (!string.Equals(_output, output))
							{
								LogMessage(output = _output);
							}
						}
						if (progress != null && progress.State == TaskProgressState.Failed)
						{
							LogMessage("Process failed, " + progress.ErrorMessage);
							throw new Exception(progress.ErrorMessage);
						}
						else if (progress != null && progress.State == TaskProgressState.Success)
						{
							LogMessage("Process complete");
						}
					}
				}
				else
				{
					if (progress.State == TaskProgressState.Failed)
					{
						ShowDialog($"\"{progress.Name}\" failed with error message:\n\n{progress.ErrorMessage}", progress.Name, DialogPrompt.PromptIcon.Error);
						throw new Exception(progress.ErrorMessage);
					}
					else if (Shell.InteractionMode == InteractionMode.Api)
					{
						if (autoclose)
						{
							ShowDialog($"Task started ... {progress.Name}", progress.Name, DialogPrompt.PromptIcon.Info);
						}
						else
						{
							ShowDialog($"Task started {progress.Name}", progress.Name, DialogPrompt.PromptIcon.Info);
						}
					}
				}
			}
			else if (!raw)
			{
				LogMessage("Nothing to do...");
			}
			else
			{
				return 1;
			}
			return 0;
		}
		catch (Exception err)
		{
			ShowError(err);
			return 1;
		}
		finally
		{
			MainForm.Form?.Close(true); // close message dialog when open
		}
	}

	static void ShowError(Exception err)
	{
		ShowDialog(err.Message, "Error", DialogPrompt.PromptIcon.Error);
	}

	static void ShowDialog(string message, string caption = null, DialogPrompt.PromptIcon icon = DialogPrompt.PromptIcon.Info)
	{
		if (Shell.InteractionMode == InteractionMode.Api)
		{
			Console.WriteLine(message);
			return;
		}

		if (Shell.InteractionMode == InteractionMode.UI)
		{
			DialogPrompt.Show(new DialogPrompt.Data()
			{
				title = caption ?? "Galdezo Agent",
				message = message,
				buttons = DialogPrompt.PromptButtons.OK,
				icon = icon
			});
		}
	}

	static void LogMessage(string message)
	{
		if (Shell.InteractionMode != InteractionMode.Console)
		{
			Console.WriteLine(message);
		}
	}

	static void _SystemConnect(bool initial)
	{
		Shell.Reconnect = false; // Reconnecting is done from here on startup

		// Dont allow reconnecting for the initial connect.
		int tries = initial ? 1 : 10;

		while (--tries >= 0)
		{
			try
			{
				Shell.Connect(1000);
			}
			catch (Exception err)
			{
				if (tries == 0)
				{
					Shell.InteractionMode = InteractionMode.Api;
					throw;
				}
				LogMessage("Failed to connect: " + err.Message);
				Thread.Sleep(2000);
				continue;
			}

			if (!initial)
			{
				Shell.Reconnect = true;
			}

			Shell.SetActiveWindowHandle(0);
			break;
		}
	}

	static void _SystemDisconnect()
	{
		Shell.Disconnect();
	}

	static void _PrintConfigMode()
	{
		string nl = Environment.NewLine;
		ShowDialog(
			"Galdezo Agent configuration file" + nl + nl +
			"This file should contain your inital configuration for your new deployment agent." + nl +
			"The file needs to be stored on the system, where you want the agent installed, and can only be used to configure new agent installations." + nl +
			"For help and support visit our site or go to the documentation." + nl +
			"You can rename this file, but keep the original file extension (.lca) to make it work." + nl +
			"--- FILE STRUCTURE: ---" + nl +
			"Do not edit lines that marked with special characters!" + nl +
			"### CONFIGURATION BLOCK" + nl +
			"Domain configuration" + nl +
			"- This configuration block contains the required connection parameters to your deployment service." + nl +
			"### REGION USERNAME ###" + nl +
			"- USERNAME (STRING)" + nl + nl +
			"  This is where you defined your username for the service you want to connect to." + nl +
			"- UPDATED (TIMESTAMP)" + nl +
			"  The timestamp when the file was last updated, this entry is automatically generated." + nl +
			"- CREATED (TIMESTAMP)" + nl +
			"  The timestamp when the file was initially created, this entry is automatically generated." + nl +
			"- CS (BOOLEAN)" + nl +
			"  Enables/disables case sensitive for usernames." + nl +
			"- INITIAL CASE (INTEGER) (VALUES: 0 = NO CHANGE, 1 = ADAPT, 2 = UPPERCASE, 3 = LOWERCASE)" + nl +
			"  Defines how to adapt the case of your username. NOTE: This setting comes in handy when you are offline." + nl + nl +
			"### PASSWORD ###" + nl +
			"- PASSWORD (STRING)" + nl +
			"  The password is used for authentication." + nl +
			"- ENCODING METHOD (INT) (VALUES 0 = NONE, 1 = BASE64, 2 = XOR)" + nl +
			"  It indicates the way that the password is encoded." + nl +
			"  You should not changes entries when you don't know what you are doing.",
			"Configuration file",
			DialogPrompt.PromptIcon.Warning);
	}
}
