/*
 * Loads plugin assemblies from the bin folder into the default load context and records each in
 * one path-keyed table that every method here shares. Initialize fills the table, passes every
 * entry to ModuleLoader, and hands only entries flagged to load types to Agent.ApiModel.Load.
 * GetClasses then searches the recorded assemblies for concrete types that derive from or
 * implement a given type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL;


[UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode", Justification = "Agent plugins are not trimmed")]
[UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2065:DynamicallyAccessedMembersAttribute", Justification = "Agent plugins are not trimmed")]
public static class PluginSystem {
    /// <summary>
    /// Paths compare case-insensitively, so one file reached through differently cased paths loads
    /// only once.
    /// </summary>
    private static readonly Dictionary<string, PluginEntry> m_Assemblies = new Dictionary<string, PluginEntry>(16, StringComparer.OrdinalIgnoreCase);

    public static void Initialize() {
        // Of the loads in this method, only this one keeps the default true flag, so its types
        // reach ApiModel.Load below.
        LoadPluginAssembly(Path.Combine(Configuration.BinPath, "Galdezo.API.ServerAgent.V1.dll"));
        // A file matching both patterns is loaded once, because the key check skips paths already
        // in the table.
        LoadPluginsFromDirectory(Configuration.BinPath, "Galdezo.Api.*.dll", false);
        LoadPluginsFromDirectory(Configuration.BinPath, "*.Api.dll", false);
        ModuleLoader.LoadModules(Configuration.BinPath);
        LogManager.Write(LogLevel.Info, "Loaded assemblies");
        // Entries added by other callers are processed here too; each gets LoadModule, and only
        // those flagged true continue.
        foreach (KeyValuePair<string, PluginEntry> kvp in m_Assemblies) {
            ModuleLoader.LoadModule(kvp.Value.Assembly);
            if (kvp.Value.LoadTypes == false) continue;
            LogManager.Write(LogLevel.Debug, $"\tCalling AddServices on: {kvp.Key}");
            try {
                Agent.ApiModel.Load(kvp.Value.Assembly);
            }
            catch (ReflectionTypeLoadException re) {
                StringBuilder sb = new StringBuilder(512);
                foreach (Exception exception in re.LoaderExceptions) {
                    sb.AppendLine(exception.ToString());
                }

                LogManager.Write(LogLevel.Critical, $"Loading failed: {sb}");

                throw;
            }
        }
        LogManager.Write(LogLevel.Info, "Using loaded assemblies:");
        LogManager.Write(LogLevel.Info, "\tEnumerating service implementations");
    }

    internal static void LoadPluginAssembly(string path, bool loadService = true) {
        try {
            lock (m_Assemblies) {
                if (m_Assemblies.ContainsKey(path) == false) {
                    // A path already present is skipped and keeps its first flag; load failures
                    // are only logged, so startup continues without that assembly.
                    m_Assemblies[path] = new PluginEntry(AssemblyLoadContext.Default.LoadFromAssemblyPath(path), loadService);
                    LogManager.Write(LogLevel.Info, $"\tLoaded assembly: {path}");
                }
            }
        }
        catch (Exception ex) {
            LogManager.Write(LogLevel.Error, $"Exception encountered when trying to load the assembly {path}", ex);
        }
    }

    internal static void LoadPluginsFromDirectory(string path, string pattern, bool loadService = true) {
        try {
            // The outer catch covers enumeration errors such as a missing folder, while the inner
            // catch lets one bad file fail without stopping the rest.
            foreach (string file in Directory.EnumerateFiles(path, pattern)) {
                try {
                    lock (m_Assemblies) {
                        if (m_Assemblies.ContainsKey(file) == false) {
                            // Designer assemblies are never loaded, .OSX.dll only on macOS and
                            // .Win.dll only on Windows; skipped files are not recorded, so each
                            // call tests them again.
                            if (file.EndsWith(".Designer.dll", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && file.EndsWith(".OSX.dll", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && file.EndsWith(".Win.dll", StringComparison.OrdinalIgnoreCase))
                                continue;

                            m_Assemblies[file] = new PluginEntry(AssemblyLoadContext.Default.LoadFromAssemblyPath(file), loadService);
                            LogManager.Write(LogLevel.Info, $"\tLoaded assembly: {file}");
                        }
                    }
                }
                catch (Exception ex) {
                    LogManager.Write(LogLevel.Error, $"Exception encountered when trying to load the assembly {file}", ex);
                }
            }
        }
        catch (Exception ex) {
            LogManager.Write(LogLevel.Error, $"Exception encountered when trying to load the assemblies from a folder: {path}", ex);
        }
    }

    /// <summary>
    /// Lazy: the table is read only when the result is enumerated; interfaces match by full name,
    /// and GetTypes errors are not caught.
    /// </summary>
    public static IEnumerable<Type> GetClasses(Type type) {
        foreach (KeyValuePair<string, PluginEntry> item in m_Assemblies) {
            foreach (Type t in item.Value.Assembly.GetTypes()) {
                if (t.IsInterface == false && t.IsAbstract == false && t != type) {
                    if (t.IsSubclassOf(type) || t.GetInterface(type.FullName) != null)
                        yield return t;
                }
            }
        }
    }
    /// <summary>
    /// Same search, limited to entries whose flag equals model, so true selects the assemblies
    /// given to ApiModel.
    /// </summary>
    public static IEnumerable<Type> GetClasses(Type type, bool model) {
        foreach (KeyValuePair<string, PluginEntry> item in m_Assemblies) { 
            if (item.Value.LoadTypes != model)
                continue;
            foreach (Type t in item.Value.Assembly.GetTypes()) {
                if (t.IsInterface == false && t.IsAbstract == false && t != type) {
                    if (t.IsSubclassOf(type) || t.GetInterface(type.FullName) != null)
                        yield return t;
                }
            }
        }
    }
    private sealed class PluginEntry {
        internal readonly Assembly Assembly;
        internal readonly bool LoadTypes;

        internal PluginEntry(Assembly assembly, bool loadService) {
            Assembly = assembly;
            LoadTypes = loadService;
        }
    }
}
