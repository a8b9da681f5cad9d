/*
 * Keeps pinned shortcuts for package icons in step with the current icon set. SyncPackageIcons
 * indexes the icons by ID and, under one lock, hands the map either to the Windows pinner for
 * desktop, start and taskbar or to MacShortcutSync for the macOS desktop. It then keeps a snapshot
 * that RefreshIcons replays. MacShortcutSync first removes managed shortcuts that no longer match
 * an icon, then creates or rebuilds one for each icon pinned to the target.
 */
using Galdezo.Agent.Shared;
using Galdezo.Agent.Config;
using Galdezo.Logger;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

internal static class PinIconUtils
{
	private static readonly object syncRoot = new object();

	/// <summary>
	/// Starts true so the first sync runs even with no icons; after that, an empty set is skipped
	/// only if the previous set was also empty.
	/// </summary>
	private static bool hadIcons = true;

	private static ICollection<PackageIcon> currentIcons = Array.Empty<PackageIcon>();

	/// <summary>
	/// Produces a comparison key. The path must be absolute or a file URI, because new Uri rejects
	/// relative text; trailing separators are trimmed and letters upper-cased, so "/a/b/" and
	/// "/A/B" give the same key.
	/// </summary>
	internal static string NormalizePath(string path)
	{
		string fullPath = Path.GetFullPath(new Uri(path).LocalPath);
		char[] trimChars = new char[2]
		{
			Path.DirectorySeparatorChar,
			Path.AltDirectorySeparatorChar
		};
		return fullPath.TrimEnd(trimChars).ToUpperInvariant();
	}

	/// <summary>
	/// Drops invalid characters rather than replacing them; on Unix "a/b" becomes "ab".
	/// </summary>
	internal static string SanitizeFileName(string name)
	{
		return string.Join("", name.Split(Path.GetInvalidFileNameChars()));
	}

	internal static void RefreshIcons()
	{
		SyncPackageIcons(currentIcons);
	}

	internal static string ResolvePinPath(PinTarget target, bool allUsers = false)
	{
		string location;
		switch (target)
		{
		case PinTarget.Custom:
			location = null;
			break;
		case PinTarget.Desktop:
		case PinTarget.MacDesktop:
			location = ResourceStrings.lw("", 59600);
			break;
		case PinTarget.Taskbar:
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				location = ResourceStrings.lw("", 60510);
			}
			else if (allUsers)
			{
				location = ResourceStrings.lw("", 59583);
			}
			else
			{
				// A configured start menu path overrides the default location for the per-user
				// taskbar folder.
				location = (string.IsNullOrEmpty(Configuration.Zone.NativeIcons.StartMenuPath) ? ResourceStrings.lw("", 61235) : Configuration.Zone.NativeIcons.StartMenuPath);
			}
			break;
		case PinTarget.Start:
			location = ResourceStrings.lw("", 60606);
			break;
		default:
			location = null;
			break;
		}
		// Custom and unrecognized targets pass null to the parser.
		return SessionMonitor.KnownPaths.Parse(location);
	}

	internal static void SyncPackageIcons(ICollection<PackageIcon>? icons)
	{
		// A null set is treated as empty, so managed shortcuts get cleared unless the previous
		// sync was already empty.
		if (icons == null)
		{
			icons = new List<PackageIcon>();
			LogManager.Write(LogLevel.Info, ResourceStrings.lw("", 61488));
		}
		else
		{
			LogManager.Write(LogLevel.Info, ResourceStrings.lw("", 59796));
		}
		Dictionary<string, PackageIcon> dictionary = new Dictionary<string, PackageIcon>(icons.Count);
		foreach (PackageIcon icon in icons)
		{
			// Duplicate IDs collapse to the last icon with that ID.
			dictionary[icon.ID] = icon;
		}
		lock (syncRoot)
		{
			if (dictionary.Count == 0 && !hadIcons)
			{
				return;
			}
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				ShortcutPinner.SyncPinnedShortcuts(PinTarget.Desktop, dictionary);
				ShortcutPinner.SyncPinnedShortcuts(PinTarget.Start, dictionary);
				ShortcutPinner.SyncPinnedShortcuts(PinTarget.Taskbar, dictionary);
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				MacShortcutSync.SyncMacShortcuts(PinTarget.MacDesktop, dictionary);
			}
			// The snapshot and flag change only after the platform sync returns; an exception
			// there leaves both as they were.
			currentIcons = icons.ToArray();
			hadIcons = dictionary.Count > 0;
		}
	}
}
[SupportedOSPlatform("macos")]
internal static class MacShortcutSync
{
	/// <summary>
	/// Group 1 must capture the ID from the Arguments written below; otherwise the comparison in
	/// the second pass fails and every sync rebuilds each shortcut.
	/// </summary>
	private static readonly Regex idPattern = new Regex(ResourceStrings.lw("", 58532), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

	internal static void SyncMacShortcuts(PinTarget target, Dictionary<string, PackageIcon> icons)
	{
		if (target != PinTarget.MacDesktop)
		{
			return;
		}
		string folder = PinIconUtils.ResolvePinPath(target) + Path.DirectorySeparatorChar;
		if (!Directory.Exists(folder))
		{
			LogManager.Write(LogLevel.Warning, ResourceStrings.lw("", 60625) + folder + ResourceStrings.lw("", 61235));
			return;
		}
		List<string> failedPaths = new List<string>();
		try
		{
			// Only directories that match the pattern are examined, and those without either
			// managed description are left untouched.
			foreach (string path in Directory.EnumerateDirectories(folder, ResourceStrings.lw("", 62985)))
			{
				try
				{
					ShortcutMac shortcut = new ShortcutMac(path);
					if (shortcut.Description != ResourceStrings.lw("", 63160) && shortcut.Description != ResourceStrings.lw("", 60377) + target.ToString())
					{
						continue;
					}
					Match match = idPattern.Match(shortcut.Arguments);
					if (!match.Success || match.Groups.Count < 2)
					{
						continue;
					}
					string id = match.Groups[1].Value;
					// A managed shortcut is removed when its ID is unknown, its icon is not pinned
					// here, or its file name no longer equals the sanitized icon name, ignoring
					// case. A renamed icon therefore loses its old shortcut and gets a new one
					// below.
					if (!icons.TryGetValue(id, out var icon) || !icon.PinTo(target) || !string.Equals(PinIconUtils.SanitizeFileName(icon.Name), Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase))
					{
						ShortcutMac.Remove(path, target);
						LogManager.Write(LogLevel.Debug, ResourceStrings.lw("", 60453) + path);
					}
				}
				catch (Exception ex)
				{
					LogManager.Write(LogLevel.Warning, ResourceStrings.lw("", 62466) + path, ex);
					// Paths that could not be read are remembered so the second pass can delete
					// and recreate them.
					failedPaths.Add(PinIconUtils.NormalizePath(path));
				}
			}
		}
		catch (Exception ex)
		{
			// If enumeration itself fails, the creation pass below still runs.
			LogManager.Write(LogLevel.Warning, ResourceStrings.lw("", 60220), ex);
		}
		foreach (KeyValuePair<string, PackageIcon> pair in icons)
		{
			if (!pair.Value.PinTo(target))
			{
				continue;
			}
			string shortcutPath = Path.Combine(folder, PinIconUtils.SanitizeFileName(pair.Value.Name) + ResourceStrings.lw("", 60518));
			string iconPath = pair.Value.Icon ?? Path.Combine(Configuration.ResourcesPath, ResourceStrings.lw("", 62338));
			// Delete errors are ignored; if the directory survives, the existence check below
			// decides whether it is rebuilt.
			if (failedPaths.Contains(PinIconUtils.NormalizePath(shortcutPath)))
			{
				try
				{
					Directory.Delete(shortcutPath);
				}
				catch
				{
				}
			}
			if (Directory.Exists(shortcutPath))
			{
				// An existing shortcut is kept only when its description, icon and captured ID all
				// match; any difference removes it so it can be recreated.
				bool recreate = false;
				try
				{
					ShortcutMac existing = new ShortcutMac(shortcutPath);
					if (existing.Description != ResourceStrings.lw("", 60377) + target.ToString())
					{
						recreate = true;
					}
					else if (iconPath != existing.Icon)
					{
						recreate = true;
					}
					else
					{
						Match existingMatch = idPattern.Match(existing.Arguments);
						if (!existingMatch.Success || existingMatch.Groups.Count < 2)
						{
							recreate = true;
						}
						else if (!existingMatch.Groups[1].Value.Equals(pair.Key))
						{
							recreate = true;
						}
					}
					if (recreate)
					{
						ShortcutMac.Remove(shortcutPath, target);
						LogManager.Write(LogLevel.Debug, ResourceStrings.lw("", 62848) + shortcutPath);
					}
					else
					{
						LogManager.Write(LogLevel.Debug, ResourceStrings.lw("", 58056) + shortcutPath);
						continue;
					}
				}
				catch (Exception ex)
				{
					// If reading the existing shortcut fails, control falls through to a new Save
					// over the same path.
					LogManager.Write(LogLevel.Debug, ResourceStrings.lw("", 59676) + shortcutPath, ex);
				}
			}
			try
			{
				new ShortcutMac(){Id = pair.Key, Path = Configuration.ShellAPIPath,
					Arguments = ResourceStrings.lw("", 62963) + pair.Key,
					Description = ResourceStrings.lw("", 60377)
					+ target.ToString(),
					Icon = pair.Value.Icon ?? Path.Combine(Configuration.ResourcesPath, ResourceStrings.lw("", 62338)),
					WorkingDirectory = Path.GetDirectoryName(Configuration.ShellAPIPath)
				}.Save(shortcutPath, target);
				LogManager.Write(LogLevel.Debug, ResourceStrings.lw("", 59415) + shortcutPath);
			}
			catch (Exception ex)
			{
				LogManager.Write(LogLevel.Debug, ResourceStrings.lw("", 58759) + shortcutPath, ex);
			}
		}
	}
}
