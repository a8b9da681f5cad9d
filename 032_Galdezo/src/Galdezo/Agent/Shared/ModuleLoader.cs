/*
 * Finds plug-in assemblies in a directory and loads them into the default load context. Every
 * concrete action and filter handler type they contain is instantiated and registered. LoadModules
 * must set the directory and dependency resolver before loading, because the Resolving hook from
 * the static constructor uses both to find module dependencies. Handlers live in static
 * dictionaries keyed by lowercase type name and are looked up by the Type of an Action or Filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using Galdezo.Logger;

namespace Galdezo.Agent.Shared;

[UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode", Justification = "Agent libraries are not trimmed")]
[UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2062:DynamicallyAccessedMembersAttribute", Justification = "Agent libraries are not trimmed")]
public static class ModuleLoader
{
	private static string? modulePath;
	private static AssemblyDependencyResolver? dependencyResolver;
	private static readonly Dictionary<string, Assembly> modules = new(16);
	/// <summary>
	/// Ordinal comparison, so lookup strings must exactly match the lowercase type names used as
	/// keys.
	/// </summary>
	private static readonly Dictionary<string, ActionHandlerBase> actionHandlers = new(32, StringComparer.Ordinal);
	private static readonly Dictionary<string, FilterHandlerBase> filterHandlers = new(32, StringComparer.Ordinal);

	public static ICollection<Assembly> Modules => modules.Values;

	static ModuleLoader()
	{
		// Hooked once, so every later failed load in the default context gets a second try through
		// ResolveAssembly.
		AssemblyLoadContext.Default.Resolving += ModuleLoader.ResolveAssembly;
	}

	public static bool IsActionSupported(string type)
	{
		return actionHandlers.ContainsKey(type);
	}

	public static bool IsFilterSupported(string type)
	{
		return filterHandlers.ContainsKey(type);
	}

	public static ActionHandlerBase? Get(Action action)
	{
		if (actionHandlers.TryGetValue(action.Type, out var result))
			return result;
		return null;
	}

	public static FilterHandlerBase? Get(Filter filter)
	{
		if (filterHandlers.TryGetValue(filter.Type, out var result))
			return result;
		return null;
	}

	public static Assembly? Get(string name)
	{
		if (!modules.TryGetValue(name, out var result))
			return null;
		return result;
	}

	public static int LoadModule(Assembly assembly)
	{
		var result = 0;
		var types = assembly.GetTypes();
		foreach (var t in types)
		{
			// Each concrete subclass is created through its parameterless constructor, and a later
			// type with the same name replaces the earlier handler. For example, a class named
			// CopyFile is stored under copyfile.
			if (t.IsInterface || t.IsAbstract)
				continue;
			if (t.IsSubclassOf(typeof(ActionHandlerBase)))
			{
				result++;
				var handler = Activator.CreateInstance(t) as ActionHandlerBase;
				actionHandlers[t.Name.ToLowerInvariant()] = handler!;
			}
			else if (t.IsSubclassOf(typeof(FilterHandlerBase)))
			{
				result++;
				var filter = Activator.CreateInstance(t) as FilterHandlerBase;
				filterHandlers[t.Name.ToLowerInvariant()] = filter!;
			}
		}
		return result;
	}

	private static Assembly? ResolveAssembly(AssemblyLoadContext context, AssemblyName assemblyName)
	{
		// The resolver built for the module directory is tried first. Failing that, a file in that
		// directory named after the assembly plus a resolved suffix is used if it exists.
		// Returning null means this hook could not resolve the assembly.
		var path = dependencyResolver?.ResolveAssemblyToPath(assemblyName);
		if (path == null)
		{
			if (!string.IsNullOrEmpty(modulePath))
			{
				path = Path.Combine(modulePath, assemblyName.Name + TextResolver.ResolveText("", 63311));
				if (!File.Exists(path))
					path = null;
			}
		}

		if (path != null)
			return context.LoadFromAssemblyPath(path);
		return null;
	}

	public static int LoadModule(string path)
	{
		var result = 0;
		try
		{
			var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
			if (assembly == null)
				return result;
			result = ModuleLoader.LoadModule(assembly);
			// If scanning throws partway, handlers registered before the throw stay registered. In
			// that case result stays 0 and the assembly is not recorded by name.
			if (result > 0)
				modules[assembly.GetName().Name!] = assembly;
			LogManager.Write(LogLevel.Trace, TextResolver.ResolveText("", 59470) + path + TextResolver.ResolveText("", 61782));
		}
		catch (ReflectionTypeLoadException ex)
		{
			var sb = new StringBuilder(512);
			// GetTypes reports each type it could not load, and all of these are joined into one
			// log entry.
			foreach (var loaderException in ex.LoaderExceptions)
				sb.AppendLine(loaderException!.ToString());
			LogManager.Write(LogLevel.Error, $"{TextResolver.ResolveText("", 58423)}{path}{TextResolver.ResolveText("", 62964)}{sb}");
		}
		catch (Exception ex)
		{
			LogManager.Write(LogLevel.Error, TextResolver.ResolveText("", 58423) + path + TextResolver.ResolveText("", 62349), ex);
		}
		return result;
	}

	public static void LoadModules(string path, string filter)
	{
		if (!Directory.Exists(path))
			return;
		// Set before any file is loaded so ResolveAssembly can find dependencies during the loads
		// below. A later call replaces both values for all modules.
		modulePath = path;
		dependencyResolver = new(path);
		var files = Directory.GetFiles(path, filter);
		foreach (var item in files)
		{
			// Files with one resolved ending are always skipped. Two other endings are kept only
			// on macOS and only on Windows respectively.
			if (item.EndsWith(TextResolver.ResolveText("", 59333), StringComparison.OrdinalIgnoreCase))
				continue;
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && item.EndsWith(TextResolver.ResolveText("", 57897), StringComparison.OrdinalIgnoreCase))
				continue;
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && item.EndsWith(TextResolver.ResolveText("", 59830), StringComparison.OrdinalIgnoreCase))
				continue;
			LoadModule(Path.GetFullPath(item));
		}
	}

	public static void LoadModules(string path)
	{
		ModuleLoader.LoadModules(path, TextResolver.ResolveText("", 57586));
	}
}
