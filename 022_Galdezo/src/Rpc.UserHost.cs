/*
 * Exposes user-session operations to RPC callers through one shared instance, with every public
 * method marked as an RPC entry point. The calls cover applying agent data, approving zones,
 * prompting for credentials, running one unit of an action or filter handler, switching offline
 * and launcher modes, reading file metadata, showing file, path and icon dialogs, extracting
 * icons, staging uploads and reporting the foreground window. Most methods hand off to static
 * helpers such as AgentProgram, AgentClient and LauncherWindow. Their behaviour depends on shared
 * state read there: the current and applied operating modes, the zone configuration and the web
 * session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using static Galdezo.Agent.Shared.Win.Interop.Msi;
using Galdezo.Json.Rpc;
using Galdezo.Logger;
using Galdezo.UserHost;
using Galdezo.Vfs;
using Predefined = Galdezo.Agent.Shared.Predefined;

sealed class UserHostService : RpcService, IUserHost {
	/// <summary>
	/// Single shared instance; the class has no fields of its own, so every call works through
	/// static helpers.
	/// </summary>
	internal static readonly UserHostService Instance = new UserHostService();

	// Basic methods
	[RpcMethod]
	public void Update(AgentData data) {
		AgentClient.ApplyAgentData(data);
	}

	[RpcMethod]
	public ApprovalState IsTrusted(ProcessContext processContext, string zone) {
		return UrlApprover.GetApprovalState(zone, processContext);
	}

	[RpcMethod]
	public Credential PromptCredential(ProcessContext processContext, Credential template) {
		// In Hidden mode no dialog is shown, and the caller gets null as if no credential was
		// entered.
		if (AgentProgram.CurrentMode == OperatingMode.Hidden) {
			return null;
		}

		return CredentialDialog.GetCredential(template, processContext);
	}

	[RpcMethod]
	public ActionExecuteResult ExecuteAction(ActionExecuteContext context, int index) {
		// Log
		LogManager.Write(LogLevel.Debug, $"Entering ExecuteAction({context.Action.Name}, {context.Action.Type}, {context.Action.Context})");
		// Picks the handler for the action's type; without one the call fails with AgentException.
		var handler = ModuleLoader.Get(context.Action);
		if (handler == null) {
			throw new AgentException("No ActionHandler found for " + context.Action.Type);
		}

		// Built from the variables before the unit runs, so Delta can report only what the unit
		// changed.
		var originalVariables = new VariableSet(context.Variables);

		int count = 0;
		// The handler yields its units in order and only the one at position index is executed;
		// earlier units are enumerated but skipped. With index 2, units 0 and 1 are passed over
		// and the third runs.
		foreach (var unit in handler.Create(context)) {
			if (index == count++) {
				try {
					// Execute
					unit.Execute(context);
					// Log
					LogManager.Write(LogLevel.Debug, $"Leaving ExecuteAction({context.Action.Name}, {context.Action.Type}, {context.Action.Context})");
					// Deliver
					return new ActionExecuteResult() {
						State = context.State,
						Variables = VariableSet.Delta(context.Variables, originalVariables),
						WebActions = context.WebActions
					};
				}
				catch (Exception ex) {
					// Logged here with the action's details, then rethrown unchanged to the RPC
					// caller.
					LogManager.Write(LogLevel.Error, $"Error in ExecuteAction({context.Action.Name}, {context.Action.Type}, {context.Action.Context})", ex);
					throw;
				}
			}
		}
		// Reached when index is negative or not below the number of units, so no unit ran.
		return null;
	}

	[RpcMethod]
	public FilterExecuteResult ExecuteFilter(FilterExecuteContext context, int index) {
		// Find handler
		var handler = ModuleLoader.Get(context.Filter);
		// A missing filter handler is logged as an error before failing, unlike ExecuteAction,
		// which only throws.
		if (handler == null) {
			// Log
			LogManager.Write(LogLevel.Error, $"Entering ExecuteFilter({context.Filter.Type} -> Error - No FilterHandler found!");
			// Deliver
			throw new AgentException("No FilterHandler found!");
		}
		// Log
		LogManager.Write(LogLevel.Debug, $"Entering ExecuteFilter({context.Filter.Type})");

		// Run
		int count = 0;
		foreach (var unit in handler.Create(context)) {
			// Same index selection as ExecuteAction. A result that is a sequence of strings is
			// passed back as is, any other non-null result becomes its ToString text, and null
			// stays null.
			if (index == count++) {
				try {
					// Execute
					object result = unit.Execute(context);
					// Log
					LogManager.Write(LogLevel.Debug, $"Leaving ExecuteFilter({context.Filter.Type}) : " + (result is IEnumerable<string> enumerable ? $"[{string.Join(", ", enumerable)}]" : (result != null ? $"\"{result}\"" : "null")));
					// Deliver
					return new FilterExecuteResult() {
						State = context.State,
						Result = result is IEnumerable<string> ? result : result?.ToString()
					};
				}
				catch (Exception ex) {
					// Log
					LogManager.Write(LogLevel.Error, $"Error in ExecuteFilter({context.Filter.Type})", ex);
					// Deliver
					throw;
				}
			}
		}
		// Null when no unit sits at the requested index.
		return null;
	}

	// Additional methods
	[RpcMethod]
	public void UpdatePackageIcons(List<PackageIcon> icons) {
		try {
			// Failures are logged and then rethrown so the caller still sees the error.
			PinIconUtils.SyncPackageIcons(icons);
		}
		catch (Exception ex) {
			LogManager.Write(LogLevel.Error, "Unable to update package icons", ex);
			throw;
		}
	}

	//Remote Methods
	[RpcMethod]
	public bool OpenUrl(string url, string target = null, bool hidden = false, int closeAfter = 0) {
		// Open window
		return BrowserPopups.Show(new Uri(url), target, hidden, closeAfter);
	}

	//Auth Triggers
	[RpcMethod]
	public void ToggleOfflineMode(bool offline) {
		// Acts only when the flag actually changes, so repeated calls with the same value neither
		// log nor navigate.
		if (AgentClient.IsEnabled != offline) {
			AgentClient.IsEnabled = offline;
			LogManager.Write(LogLevel.Info, "Offline mode " + (offline ? "enabled" : "disabled") + ".");

			// Once the applied mode is Hidden, only the flag changes and no window is touched.
			if (AgentProgram.AppliedMode == OperatingMode.Hidden) {
				return;
			}

			// In Normal mode with the launcher zone enabled, the open launcher moves to the zone.
			// Otherwise the zone launcher starts if the login zone is enabled. With neither
			// enabled, nothing more happens.
			if (AgentProgram.CurrentMode == OperatingMode.Normal && Galdezo.Agent.Config.Configuration.Zone.Launcher.Enabled) {
				LauncherWindow.NavigateToZone();
			} else if (Galdezo.Agent.Config.Configuration.Zone.Login.Enabled) {
				AgentProgram.StartZoneLauncher();
			}
		}
	}


	[RpcMethod]
	public void ToggleLauncher(bool show, bool startup) {
		// A request to hide does nothing.
		if (show) {
			if (AgentProgram.CurrentMode != OperatingMode.Normal) {
				LogManager.Write(LogLevel.Info, $"Manual operating mode change from {AgentProgram.CurrentMode} to {OperatingMode.Normal}");
				// The mode is switched even during startup, but the launcher window is not shown
				// then.
				AgentProgram.CurrentMode = OperatingMode.Normal;
			}

			// The window appears only when the applied mode is already Normal; changing
			// CurrentMode alone does not show it.
			if (AgentProgram.AppliedMode == OperatingMode.Normal && !startup) {
				LauncherWindow.ShowLauncher();
			}
		}
	}

	[RpcMethod]
	public void Relog(bool resetWebSession = true) {
		if (resetWebSession) {
			// Cleared before the early exits below, so the session is reset even when no relogin
			// follows.
			AgentClient.SetWebSession(null);
		}

		LogManager.Write(LogLevel.Debug, "Relog");

		// Relogin stops at the first of these exits: Hidden mode, an active session in a managed
		// launcher, or no web login required.
		if (AgentProgram.CurrentMode == OperatingMode.Hidden) {
			return;
		}

		if (LauncherWindow.IsManagedLauncher) {
			if (LauncherWindow.IsSessionActive()) {
				return;
			}
		}

		if (!LoginWindow.IsWebLoginRequired) {
			return;
		}

		AgentProgram.StartZoneLauncher();
	}

	[RpcMethod]
	public void Refresh(ZoneRefreshType type, TriggerEvent trigger, bool silent) {
		// Only queues the refresh; the work happens later in AgentProgram.
		AgentProgram.QueueZoneRefresh(type, trigger, silent);
	}

	//Helper Methods
	[RpcMethod]
	public Dictionary<string, object> GetMetadata(ExecuteContext context, string path) {
		bool isFile = File.Exists(path);
		bool isDirectory = Directory.Exists(path);

		// A path that is neither a file nor a directory yields null instead of an empty
		// dictionary.
		if (!isFile && !isDirectory) {
			LogManager.Write(LogLevel.Warning, "Unable to find object " + path);
			return null;
		}

		LogManager.Write(LogLevel.Debug, "Reading file info from " + path);
		var answer = new Dictionary<string, object>();

		if (isFile) {
			// The extension is lower-cased so ".MSI" and ".msi" match; other extensions skip to
			// the size lookup.
			switch (Path.GetExtension(path)?.ToLowerInvariant()) {
				case ".msi": {
					// Is MSI?
					if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
						// MSI data is read only on Windows, so on other platforms the answer has
						// no Msi entry.
						using (var msi = new MsiHandler(path)) {
							answer["Msi"] = new Dictionary<string, string> {
								["Language"] = msi.GetProductProperty("ProductLanguage"),
								["PackageCode"] = msi.GetProductProperty("PackageCode"),
								["ProductCode"] = msi.GetProductProperty("ProductCode"),
								["ProductVersion"] = msi.GetSummaryInfoProperty(SummaryInformationPropertyId.RevisionNumber)
							};
						}
					}

					break;
				}
				case ".mst": {
					// Is MSI transform?
					if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
						// A transform is opened with the same handler but only two summary
						// properties are read.
						using (var msi = new MsiHandler(path)) {
							answer["Mst"] = new Dictionary<string, string> {
								["PackageCode"] = msi.GetSummaryInfoProperty(SummaryInformationPropertyId.RevisionNumber),
								["LastAuthor"] = msi.GetSummaryInfoProperty(SummaryInformationPropertyId.Template)
							};
						}
					}

					break;
				}
				case ".exe":
				case ".dll": {
					//Is PE?
					try {
						// If version info can't be read, a warning is logged and the Pe entry is
						// left out while the rest continues.
						var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
						answer["Pe"] = new Dictionary<string, object> {
							["IsPrivateBuild"] = versionInfo.IsPrivateBuild,
							["ProductPrivatePart"] = versionInfo.ProductPrivatePart,
							["ProductName"] = versionInfo.ProductName?.Trim(),
							["ProductMinorPart"] = versionInfo.ProductMinorPart,
							["ProductMajorPart"] = versionInfo.ProductMajorPart,
							["ProductBuildPart"] = versionInfo.ProductBuildPart,
							["PrivateBuild"] = versionInfo.PrivateBuild?.Trim(),
							["OriginalFilename"] = versionInfo.OriginalFilename?.Trim(),
							["LegalTrademarks"] = versionInfo.LegalTrademarks?.Trim(),
							["LegalCopyright"] = versionInfo.LegalCopyright?.Trim(),
							["Language"] = versionInfo.Language?.Trim(),
							["IsSpecialBuild"] = versionInfo.IsSpecialBuild,
							["IsPreRelease"] = versionInfo.IsPreRelease,
							["ProductVersion"] = versionInfo.ProductVersion?.Trim(),
							["SpecialBuild"] = versionInfo.SpecialBuild?.Trim(),
							["IsDebug"] = versionInfo.IsDebug,
							["InternalName"] = versionInfo.InternalName?.Trim(),
							["FileVersion"] = versionInfo.FileVersion?.Trim(),
							["FilePrivatePart"] = versionInfo.FilePrivatePart,
							["FileName"] = Path.GetFileName(versionInfo.FileName?.Trim()),
							["FileMinorPart"] = versionInfo.FileMinorPart,
							["FileMajorPart"] = versionInfo.FileMajorPart,
							["FileDescription"] = versionInfo.FileDescription?.Trim(),
							["FileBuildPart"] = versionInfo.FileBuildPart,
							["CompanyName"] = versionInfo.CompanyName?.Trim(),
							["Comments"] = versionInfo.Comments?.Trim(),
							["IsPatched"] = versionInfo.IsPatched
						};
					}
					catch (Exception ex) {
						LogManager.Write(LogLevel.Warning, "Failed to get Pe info for " + path, ex);
					}

					break;
				}
			}

			// Get size
			try {
				// Size is added for every existing file whatever its extension.
				answer["Size"] = new FileInfo(path).Length;
			}
			catch (Exception ex) {
				LogManager.Write(LogLevel.Warning, "Failed to get file size for " + path, ex);
			}
		}

		if (isDirectory) {
			// Is App?
			if (path.EndsWith(Predefined.KnownDirectoryExtensions.AppBundle) || path.EndsWith(Predefined.KnownDirectoryExtensions.PkgInfo)) {
				try {
					string name = MacApp.GetAppName(path);
					if (!string.IsNullOrEmpty(name)) {
						answer["App"] = new Dictionary<string, object> {
							["Name"] = name,
							["Version"] = MacApp.GetAppVersion(path),
							["ShortVersion"] = MacApp.GetAppShortVersion(path)
						};
					}
				}
				catch (Exception ex) {
					LogManager.Write(LogLevel.Warning, "Failed to get bundle info for " + path, ex);
				}
			}

			// Set for every directory, bundle or not.
			answer["Transport"] = true;
		}

		// Is shortcut file?
		try {
			// Runs for both files and directories. Target path and working directory are resolved
			// through the caller's variables before they are returned.
			if (Shortcut.Exists(path)) {
				var shortcut = Shortcut.Create(path);
				answer["ShortCut"] = new Dictionary<string, object> {
					["Name"] = Path.GetFileNameWithoutExtension(path),
					["TargetPath"] = context.Variables.Resolve(shortcut.Path),
					["Description"] = shortcut.Description,
					["WorkingDirectory"] = context.Variables.Resolve(shortcut.WorkingDirectory),
					["Arguments"] = shortcut.Arguments,
					["IconLocation"] = shortcut.Icon
				};
			}
		}
		catch (Exception ex) {
			LogManager.Write(LogLevel.Warning, "Failed to check shortcut file " + path, ex);
		}

		return answer;
	}

	[RpcMethod]
	public string SelectFile(ProcessContext processContext, string title, string filter, bool followLinks = true, bool expandPackages = false) {
		LogManager.Write(LogLevel.Debug, "Showing a file select dialog");
		// Any exception returns null, the same value as a cancelled dialog.
		try {
			string target = FilePrompt.Show(title, filter, followLinks, processContext?.WindowHandle, expandPackages);
			if (target == null) {
				LogManager.Write(LogLevel.Debug, "File dialog closed");
			} else {
				LogManager.Write(LogLevel.Debug, "File dialog selected: " + target);
			}

			return target;
		}
		catch {
			return null;
		}
	}

	[RpcMethod]
	public string SelectPath(ProcessContext processContext, string title, bool create) {
		LogManager.Write(LogLevel.Debug, "Showing a path select dialog");
		try {
			// The dialog is parented to the caller's window when a process context is given.
			string target = PathPrompt.Show(title, create, processContext?.WindowHandle);
			if (target == null) {
				LogManager.Write(LogLevel.Debug, "Path dialog closed");
			} else {
				LogManager.Write(LogLevel.Debug, "Path dialog selected: " + target);
			}

			return target;
		}
		catch {
			return null;
		}
	}

	[RpcMethod]
	public string SelectIcon(ProcessContext processContext, string title, string filter) {
		// Reuses the file dialog with links followed and packages not expanded.
		string path = SelectFile(processContext, title, filter, true, false);
		if (path == null) {
			return null;
		}

		string ext = Path.GetExtension(path).ToLowerInvariant();
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
			// Handle icon libraries
			if (ext == ".dll" || ext == ".exe") {
				LogManager.Write(LogLevel.Debug, "Showing a icon select dialog");
				// On Windows, picking from a DLL or EXE opens a second dialog. Its choice is
				// returned as path plus index, for example "tools.dll,3"; cancelling it returns
				// null.
				if (!PickIconPrompt.Show(path, out int index, processContext?.WindowHandle)) {
					LogManager.Write(LogLevel.Debug, "Icon select dialog closed");
					return null;
				}

				LogManager.Write(LogLevel.Debug, $"Icon selected {path},{index}");
				return path + "," + index;
			}
		}


		// Other extensions, and every selection on other platforms, return the plain path.
		return path;
	}

	[RpcMethod]
	public byte[] ExtractIcon(ProcessContext processContext, string path, int? size) {
		LogManager.Write(LogLevel.Debug, "Extracting icon from " + path);
		try {
			Image icon = IconExtractor.Extract(path);
			if (icon == null) {
				// No icon present
				return null;
			}
			// The image is disposed right after it is written, and the PNG bytes are copied out of
			// the stream.
			using (MemoryStream mem = new MemoryStream()) {
				using (icon) {
					icon.SaveAsPng(mem);
				}

				LogManager.Write(LogLevel.Debug, "Icon extracted from " + path);
				return mem.ToArray();
			}
		}
		catch (Exception ex) {
			// Any failure is logged and reported as null, the same value as having no icon.
			LogManager.Write(LogLevel.Error, "Failed to extract icon from " + path, ex);
			return null;
		}
	}

	[RpcMethod]
	public PrepareUploadResult PrepareUpload(string path) {
		var answer = new PrepareUploadResult();
		// Opened outside the try, so a failure here reaches the caller.
		var entry = VfsEntry.Open(path);

		try {
			// Get temp file
			if (entry is VfsDirectory) {
				// Zip folder
				answer.TempPath = Galdezo.Agent.Shared.Agent.Instance.GetTempFile();
				answer.FileName = entry.Name + ".zip";
				answer.Type = PrepareUploadResult.FileType.Package;
				// The zip holds the directory's contents at its root, without the directory
				// itself.
				System.IO.Compression.ZipFile.CreateFromDirectory(path, answer.TempPath, System.IO.Compression.CompressionLevel.Optimal, false);
			} else {
				// Copy file
				answer.TempPath = Galdezo.Agent.Shared.Agent.Instance.GetTempFile();
				answer.FileName = entry.Name;
				answer.Type = PrepareUploadResult.FileType.File;
				File.Copy(path, answer.TempPath, true);
			}
		}
		catch {
			// A failure is swallowed: a partly written temp file is deleted and the answer is
			// still returned with whatever fields were set.
			if (answer.TempPath != null && File.Exists(answer.TempPath)) {
				File.Delete(answer.TempPath);
			}
		}

		return answer;
	}

	[RpcMethod]
	public ulong? GetActiveWindowHandle(ProcessContext processContext) {
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
			// No foreground window gives null.
			IntPtr hwnd = Win32Interop.GetForegroundWindow();
			if (hwnd == IntPtr.Zero) {
				return null;
			}

			// The foreground window's process is compared with the processes owning the desktop
			// and shell windows. A match with either gives null, so a handle is returned only for
			// windows of other processes.
			Win32Interop.GetWindowThreadProcessId(hwnd, out uint windowPid);

			uint ownerPid;
			Win32Interop.GetWindowThreadProcessId(Win32Interop.GetDesktopWindow(), out ownerPid);
			if (windowPid == ownerPid) {
				return null;
			}

			Win32Interop.GetWindowThreadProcessId(Win32Interop.GetShellWindow(), out ownerPid);
			if (windowPid == ownerPid) {
				return null;
			}

			// The handle is returned as an unsigned number so it can cross the RPC boundary.
			return (ulong) hwnd;
		}

		// Other platforms always get null.
		return null;
	}
}
