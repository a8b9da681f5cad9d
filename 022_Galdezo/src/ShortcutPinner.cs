/*
 * Reconciles the .lnk shortcuts in the Galdezo pin folder for a taskbar or Start target with the
 * given dictionary of package icons. The first pass scans shortcuts under the target's base folder
 * and skips any whose description is not one of the two managed values. It deletes managed
 * shortcuts whose pin key, folder, pin flag or file name no longer match an icon. Shortcuts that
 * throw while being read are queued for deletion. The second pass then creates or refreshes one
 * shortcut per icon pinned to the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Logger;

[SupportedOSPlatform("windows")]
internal static class ShortcutPinner
{
	/// <summary>
	/// The pin key is captured lazily up to the end or the next " --", so " --pin abc --x" yields
	/// "abc".
	/// </summary>
	private static readonly Regex PinRegex = new Regex(" --pin (.*?)(?:$| --)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
	internal static void SyncPinnedShortcuts(PinTarget target, Dictionary<string, PackageIcon> icons)
	{
		
			// Appending a separator before GetFullPath makes the folder path end with one, ready
			// for Path.Combine below.
			string folderPath = Path.GetFullPath(PinIconUtils.ResolvePinPath(target, false) + Path.DirectorySeparatorChar);
			if (!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}

			List<string> collectionFolder = [];

			string basePath = Path.GetFullPath(PinIconUtils.ResolvePinPath(target, true));
			// This is the pin folder relative to the base with a trailing separator, e.g.
			// "Galdezo\", so it compares directly with each file's pinPath.
			string basePinPath = Path.GetRelativePath(basePath, PinIconUtils.ResolvePinPath(target, false)) + Path.DirectorySeparatorChar;

			string managedDescription = AppIcons.GameExplorer.Tag ==null ? AppIcons.GameExplorer.Name : AppIcons.GameExplorer.Tag.ToString();

			// Start shortcuts are searched in subfolders too, while taskbar shortcuts are searched
			// only at the top level.
			foreach (string file in Directory.EnumerateFiles(basePath, "*.lnk", target == PinTarget.Start ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
			{
				string pinPath = Path.GetRelativePath(basePath, Path.GetDirectoryName(file)) + Path.DirectorySeparatorChar;

				try
				{
					ShortcutWin sc = new ShortcutWin(file);
					//Check for managed shortcut
					if (sc.Description != managedDescription && sc.Description != "Pinned by Galdezo " + target.ToString())
						continue;

					Match pinMatch = PinRegex.Match(sc.Arguments);
					// Each failed check removes the shortcut: a missing or unknown key, the wrong
					// folder, an icon no longer pinned here, or a file name that differs from the
					// sanitized icon name.
					if (!pinMatch.Success || pinMatch.Groups.Count < 2 || !icons.TryGetValue(pinMatch.Groups[1].Value, out PackageIcon? icon) || !string.Equals(basePinPath, pinPath) || !icon.PinTo(target) || !string.Equals(PinIconUtils.SanitizeFileName(icon.Name), Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase))
					{
						ShortcutWin.Remove(file, target);
						LogManager.Write(LogLevel.Debug, "Remove non exsting link: " + file);
					}
				}
				catch (Exception ex)
				{
					LogManager.Write(LogLevel.Debug, "Icon Exception: " + file, ex);
					//try remove shortcut
					collectionFolder.Add(PinIconUtils.NormalizePath(file));
				}
			}

			// Cleanup has already run by this point, so on build 18362 or later, taskbar shortcuts
			// are only removed, never created.
			if (target == PinTarget.Taskbar && Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 18362)
			{
				LogManager.Write(LogLevel.Info, "Skipping pin mode due Windows Creators Update, Taskbar pins are not supported on creators update. This apply currently on windows 1809+ (builds under 17763 will be fine) with this system start menu pin will be enabled. Use at your own risk.");
				return;
			}

			foreach (KeyValuePair<string, PackageIcon> iconData in icons)
			{
				PackageIcon icon = iconData.Value;
				if (icon.PinTo(target))
				{
					
					string path = Path.Combine(folderPath, PinIconUtils.SanitizeFileName(icon.Name) + ".lnk");

					if (collectionFolder.Contains(PinIconUtils.NormalizePath(path)))
					{
						try
						{
							File.Delete(path);
						}
						catch
						{ }
					}
					
					if (File.Exists(path))
					{
						bool recreate = false;
						ShortcutWin shortcut = new ShortcutWin(path);
						try
						{
							if (shortcut.Description != "Pinned by Galdezo " + target.ToString())
							{
								recreate = true;
							}
							else if (shortcut.Icon == null || (icon.Icon != null && !shortcut.Icon.StartsWith(icon.Icon ?? Configuration.ShellAPIPath, StringComparison.OrdinalIgnoreCase)))
							{
								recreate = true;
							}
							else
							{
								Match pinMatch = PinRegex.Match(shortcut.Arguments);
								if (!pinMatch.Success || pinMatch.Groups.Count < 2)
								{
									recreate = true;
								}
								else if (!pinMatch.Groups[1].Value.Equals(iconData.Key))
								{
									recreate = true;
								}
							}
							if (recreate)
							{
								ShortcutWin.Remove(path, target);
								LogManager.Write(LogLevel.Debug, "Old pin found for recreation: " + path );
							}
							else
							{

								LogManager.Write(LogLevel.Debug, "Shortcut exists already: " + path );
								continue;
							}
						}
						catch (Exception ex)
						{
							// After a failure the code falls through to creation, which saves over
							// the same path.
							LogManager.Write(LogLevel.Debug, "Failed to update shortcut" + path, ex);
						}
					}

					try
					{
						ShortcutWin shortcut = new ShortcutWin();

						shortcut.Arguments = "--pin " + iconData.Key;

						shortcut.Description = "Pinned by Galdezo " + target.ToString();
						shortcut.Icon = icon.Icon;
						shortcut.Path = Configuration.ShellAPIPath;

						shortcut.WorkingDirectory = Path.GetDirectoryName(Configuration.ShellAPIPath);

						shortcut.Save(path, target);
						LogManager.Write(LogLevel.Debug, "Shortcut created: " + path );

					}
					catch (Exception ex)
					{
						LogManager.Write(LogLevel.Debug, "Shortcut failed: " + path,ex);
					}
				}
			}
		
	}

}
