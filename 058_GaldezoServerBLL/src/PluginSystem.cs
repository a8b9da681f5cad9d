/*
 * Keeps a static registry of loaded assemblies, keyed by file path and tagged with a REST model,
 * that the server uses to find extension types. Initialize must run first. It registers the
 * business layer itself and loads plugin files by fixed name and by wildcard pattern under the
 * base path. It then loads entity models for entries that are not excluded, and finally calls each
 * assembly's PluginLoader.OnLoad. A file that fails to load is logged and skipped, while
 * entity-model or PluginLoader failures are logged and rethrown, stopping startup. GetClasses
 * later scans the registered assemblies for concrete types that derive from or implement a given
 * type, optionally filtered by model.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL
{
    public static class PluginSystem
    {
        /// <summary>
        /// Keys are file paths compared without case, so one file reached with different letter
        /// case is registered only once; 16 is just the starting capacity.
        /// </summary>
        private static readonly Dictionary<string, PluginEntry> plugins = new Dictionary<string, PluginEntry>(16, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pairs a loaded assembly with its REST model; the constructor resolves Detect at once, so
        /// a Detect model never survives construction.
        /// </summary>
        private class PluginEntry
        {
            internal Assembly assembly;
            internal PluginRestModel model = PluginRestModel.Exclude;

            internal PluginEntry(Assembly assembly, PluginRestModel model)
            {
                this.assembly = assembly;
                this.model = model;

                OnLoad();
            }

            internal void OnLoad()
            {
                // Only Detect is resolved here; an Include or Exclude given by the caller is kept
                // as is.
                if (this.model != PluginRestModel.Detect)
                    return;

                // An assembly-level PluginAttribute asking for Include settles the case without a
                // type scan; any other value, or no attribute, falls through to the scan.
                if (this.assembly.GetCustomAttribute<PluginAttribute>()?.Model == PluginRestModel.Include)
                {
                    this.model = PluginRestModel.Include;
                    return;
                }

                // Exclude is the default, and it switches to Include if any concrete class named
                // exactly ServiceRoot carries a RestResourceAttribute, inherited ones counting,
                // whose Extends is the server's ServiceRoot type.
                this.model = PluginRestModel.Exclude;
                foreach (var type in this.assembly.GetTypes())
                {
                    if (type.IsClass && !type.IsAbstract && type.Name.Equals("ServiceRoot"))
                    {
                        if (type.GetCustomAttribute<RestResourceAttribute>(true)?.Extends == typeof(ServiceRoot))
                        {
                            this.model = PluginRestModel.Include;
                        }
                    }
                }
            }

            /// <summary>
            /// Calls the public static parameterless OnLoad of each concrete class named
            /// PluginLoader in any namespace; when a class has no such method, GetMethod yields
            /// null and the call is skipped.
            /// </summary>
            internal void Initialize()
            {
                foreach (var type in this.assembly.GetTypes())
                {
                    if (type.IsClass && !type.IsAbstract && type.Name.Equals("PluginLoader"))
                    {
                        type.GetMethod("OnLoad", BindingFlags.Public | BindingFlags.Static, null, new Type[0], null)?.Invoke(null, new object[0]);
                    }
                }
            }
        }

        public static void Initialize()
        {
            // The business layer holds task handlers of its own (its code creates them by type), so it is inspected
            // as it is loaded. Plugins load with LoadFrom: on .NET, LoadFile gives each file a load context of its own,
            // so a plugin that another plugin uses (the login plugin for the identity providers) would load twice.
            var self = typeof(PluginSystem).Assembly;
            // The business layer is keyed by its own location with Include, so its entity models
            // and loader are handled like those of any included plugin.
            lock (plugins)
                plugins[self.Location] = new PluginEntry(self, PluginRestModel.Include);
            // The plugin file is added with Include first; any later pass that yields the same
            // path is skipped by the key check, so the model given first is kept.
            AddAssembly(Path.Combine(Galdezo.Server.Config.Configuration.BasePath, "Galdezo.Server.Plugin.dll"), PluginRestModel.Include);
            AddAssembly(Galdezo.Server.Config.Configuration.BasePath, "Galdezo.Server.Plugin.dll", PluginRestModel.Detect);
            AddAssembly(Path.Combine(Galdezo.Server.Config.Configuration.BasePath, "Plugins"), PluginRestModel.Exclude);
            // Each file matching these patterns beside the server is registered with Include and
            // thus inspected for entity models.
            AddAssembly(Galdezo.Server.Config.Configuration.BasePath, "Galdezo.Connector.*.dll", PluginRestModel.Include);
            AddAssembly(Galdezo.Server.Config.Configuration.BasePath, "Galdezo.Server.Connector.*.dll", PluginRestModel.Include);
            AddAssembly(Galdezo.Server.Config.Configuration.BasePath, "Galdezo.Server.Extensions.*.dll", PluginRestModel.Include);
            AddAssembly(Galdezo.Server.Config.Configuration.BasePath, "Galdezo.Server.Messages.*.dll", PluginRestModel.Include);
            AddAssembly(Galdezo.Server.Config.Configuration.BasePath, "Galdezo.WebModule.*.dll", PluginRestModel.Include);

            Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Versions which are loaded:");
            foreach (KeyValuePair<string, PluginEntry> p in plugins)
            {
                // Excluded entries get no entity models loaded, but their PluginLoader still runs
                // in the second loop.
                if (p.Value.model != PluginRestModel.Exclude)
                {
                    Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Verbose, "Loading dependency properties in {0}.", p.Key);

                    // Load the entity models of the plugin so that they can be used in the BLL
                    try
                    {
                        Database.Model.Load(p.Value.assembly);
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // The loader exceptions of every type that failed to resolve are joined
                        // into one Critical entry, and the rethrow stops startup at the first such
                        // plugin.
                        StringBuilder sb = new StringBuilder(512);
                        foreach (Exception e in ex.LoaderExceptions)
                        {
                            sb.AppendLine(e.ToString());
                        }
                        Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Critical, "Connector could not be loaded because of reflection dependency issues. Message: {0}", new object[] { sb.ToString() });
                        throw;
                    }
                }
            }
            Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Dependency properties are loaded");

            Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Plugin initialization starting....");

            // Starts only after the entity models of all non-excluded entries are loaded; the
            // order between plugins follows dictionary enumeration.
            foreach (KeyValuePair<string, PluginEntry> p in plugins)
            {
                try
                {
                    p.Value.Initialize();
                }
                catch (Exception ex)
                {
                    // The exception is logged with its full text and rethrown, so plugins later in
                    // the enumeration are not initialized.
                    Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Critical, "Plugin '{0}' is not working because of dependency issues: {1}", p.Key, ex.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Registers one file unless its path is already a key; a load failure is logged as Error
        /// and swallowed, so a missing file does not stop startup.
        /// </summary>
        private static void AddAssembly(string filename, PluginRestModel model = PluginRestModel.Include)
        {
            try
            {
                lock (plugins)
                {
                    if (!plugins.ContainsKey(filename))
                    {
                        // Building the entry runs OnLoad, which for Detect calls GetTypes on the
                        // new assembly while the lock is held.
                        plugins[filename] = new PluginEntry(Assembly.LoadFrom(filename), model);
                        Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Added '{0}' to inspection list", filename);
                    }
                }
            }
            catch (Exception ex)
            {
                Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Error, "Could not load '{0}'. Message: {1}", filename, ex.ToString());
            }
        }

        /// <summary>
        /// Only the top level of the directory is searched; each file fails on its own, and a
        /// missing or unreadable directory is caught by the outer handler and logged once.
        /// </summary>
        private static void AddAssembly(string directory, string match, PluginRestModel model = PluginRestModel.Include)
        {
            try
            {
                foreach (string filename in Directory.EnumerateFiles(directory, match))
                {
                    try
                    {
                        lock (plugins)
                        {
                            if (!plugins.ContainsKey(filename))
                            {
                                plugins[filename] = new PluginEntry(Assembly.LoadFrom(filename), model);
                                Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Added '{0}' to plugin list", filename);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Error, "Could not load '{0}'. Message: {1}", filename, ex.ToString());
                    }

                }
            }
            catch (Exception ex)
            {
                Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Error, "Could not find any plug-ins in directory '{0}' because of exception: {1}", directory, ex.ToString());
            }
        }

        /// <summary>
        /// Returns all the extensions matching the specific type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static IEnumerable<Type> GetClasses(Type type)
        {
            // Runs lazily without taking the lock, calling GetTypes on each registered assembly as
            // the caller advances the enumeration.
            foreach (var pl in plugins)
            {
                Type[] types = pl.Value.assembly.GetTypes();

                foreach (Type t in types)
                {
                    // Interfaces, abstract classes and the requested type itself are skipped, so
                    // only concrete types are returned.
                    if (t.IsInterface || t.IsAbstract || t == type)
                        continue;

                    // GetInterface also finds interfaces inherited from base classes, so a class
                    // deriving from a base that implements the requested interface matches too.
                    if (t.IsSubclassOf(type) || t.GetInterface(type.FullName) != null)
                        yield return t;
                }
            }
        }

        /// <summary>
        /// Returns all the extensions matching the specific type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static IEnumerable<Type> GetClasses(Type type, bool model)
        {
            foreach (var pl in plugins)
            {
                // True selects Include entries and false selects Exclude entries; because Detect
                // is resolved at construction, each entry falls in one of the two sets.
                PluginRestModel e = (model) ? PluginRestModel.Include : PluginRestModel.Exclude;
                if (pl.Value.model != e)
                    continue;

                Type[] types = pl.Value.assembly.GetTypes();

                foreach (Type t in types)
                {
                    if (t.IsInterface || t.IsAbstract || t == type)
                        continue;

                    if (t.IsSubclassOf(type) || t.GetInterface(type.FullName) != null)
                        yield return t;
                }
            }
        }
    }
}
