/*
 * Locates application bundles on disk and reads fields from their property-list metadata. FindApp
 * makes sure the name ends in a resolved suffix. It then checks a caller-supplied base directory,
 * then an absolute-style name, then the SearchPaths list, and returns the first directory that
 * exists. ResolveAppPath and ReadInfoPList build on FindApp. Each public getter parses the plist
 * again on every call.
 */
using System;
using System.Collections.Generic;
using Galdezo.Common;
using Galdezo.Logger;
using Galdezo.PList;
using Galdezo.Vfs;

namespace Galdezo.Agent.Shared;

public static class MacApp
{
	private static readonly string[] SearchPaths = new [] {  TextResolver.ResolveText("", 57714)
,  TextResolver.ResolveText("", 59720)
,  TextResolver.ResolveText("", 60292)
,  TextResolver.ResolveText("", 59537)
 };

	public static string GetInstallPath(string? userPath = null)
	{
		// Empty or null input gives a fixed resolved default. Otherwise the suffix appended
		// depends on whether the path already ends in '/'.
		if (string.IsNullOrEmpty(userPath))
			return TextResolver.ResolveText("", 63284);
		if (userPath[^1] == '/')
			return userPath + TextResolver.ResolveText("", 62042);
		return userPath + TextResolver.ResolveText("", 63284);
	}

	public static string? FindApp(string name, string? userPath = null)
	{
		if (string.IsNullOrEmpty(name))
			return null;
		// Ensures the name carries the resolved suffix once, so callers may pass it with or
		// without the suffix.
		if (!name.EndsWith(TextResolver.ResolveText("", 59881)))
			name += TextResolver.ResolveText("", 59881);
		VfsDirectory directory;

		if (!string.IsNullOrEmpty(userPath))
		{
			directory = VfsDirectory.Open(userPath, null);
			// Such a name has its first two characters dropped before it is looked up under
			// userPath.
			if (name.StartsWith(TextResolver.ResolveText("", 60975)))
			{
				var rel = name[2..];
				directory = directory.OpenDirectory(rel);
				if (directory.Exists)
					return directory.FullName;
			}
			else
			{
				directory = directory.OpenDirectory(TextResolver.ResolveText("", 62002) + name);
				if (directory.Exists)
					return directory.FullName;
			}
		}

		// Reached when userPath is empty or did not contain the bundle, so this search acts as the
		// fallback.
		if (name.StartsWith(TextResolver.ResolveText("", 61878)))
		{
			directory = VfsDirectory.Open(name, null);
			if (directory.Exists)
				return directory.FullName;
		}
		else
		{
			// Entries are tried in array order, and the first one holding the bundle wins.
			foreach (var path in SearchPaths)
			{
				directory = VfsDirectory.Open(path, null).OpenDirectory(name);
				if (directory.Exists)
					return directory.FullName;
			}
		}
		return null;
	}

	private static string? ResolveAppPath(string name, string? userPath = null)
	{
		string path;
		// A leading '/' means the name is used as a full path without checking that it exists.
		// ReadInfoPList rejects empty names first, so name[0] cannot fail there.
		if (name[0] == '/')
			path = name;
		else
		{
			path = MacApp.FindApp(name, userPath)!;
			if (string.IsNullOrEmpty(path))
				return null;
		}
		return path;
	}

	private static Dictionary<string, object?>? ReadInfoPList(string? name, string? userPath = null)
	{
		if (string.IsNullOrEmpty(name))
			return null;

		var path = MacApp.ResolveAppPath(name, userPath);
		if (string.IsNullOrEmpty(path))
			return null;
		var file = VfsDirectory.Open(path, null).OpenFile(TextResolver.ResolveText("", 59519));
		if (!file.Exists)
			return null;

		Dictionary<string, object?> plist;
		using (var stream = file.Read())
			plist = PList.PList.Parse(stream);
		return plist;
	}

	public static string? GetAppVersion(string? name, string? userPath = null)
	{
		var plist = ReadInfoPList(name, userPath);
		if (plist == null)
			return null;
		// A bundle without this key returns an empty string, while a missing bundle or metadata
		// file returns null.
		return plist.GetValue<string>(TextResolver.ResolveText("", 62447), "");
	}

	public static string? GetAppShortVersion(string? name, string? userPath = null)
	{
		var plist = ReadInfoPList(name, userPath);
		if (plist == null)
			return null;
		return plist.GetValue<string>(TextResolver.ResolveText("", 59390), "");
	}

	public static string? GetAppName(string? name, string? userPath = null)
	{
		var plist = ReadInfoPList(name, userPath);
		if (plist == null)
			return null;
		// Two keys are tried in order and the first non-empty value is returned. The result is
		// null when both are absent or empty.
		var storeName = plist.GetValue<string?>(TextResolver.ResolveText("", 57878), null);
		if (!string.IsNullOrEmpty(storeName))
			return storeName;
		storeName = plist.GetValue<string?>(TextResolver.ResolveText("", 58056), null);
		if (!string.IsNullOrEmpty(storeName))
			return storeName;
		return null;
	}
}
